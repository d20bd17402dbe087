namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan intermediate event trigger types. The trigger types provided in this class can be
    ///     used to determine what kind of intermediate event trigger type was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManIntermediateEventTriggerTypes
    {
        #region Public Fields

        /// <summary>
        /// SolMan trigger values. They map one-to-one to SymbioIntermediateEventTriggerTypes.
        /// </summary>
        public const string CATCH = "Catch";
        public const string THROW = "Throw";

        #endregion Public Fields
    }
}
