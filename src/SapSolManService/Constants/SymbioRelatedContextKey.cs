namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all possible SYMBIO related context keys.
    /// </summary>
    public static class SymbioRelatedContextKey
    {
        #region Public Fields

        /// <summary>
        /// Relation key that links a process step to the role that executes it.
        /// </summary>
        public const string EXECUTES_PROCESSSTEPTOROLE = "Executes_ProcessStepToRole";

        #endregion Public Fields
    }
}
