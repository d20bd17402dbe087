namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO intermediate event trigger types that can be transferred from SolMan to SYMBIO.
    /// </summary>
    public static class SymbioIntermediateEventTriggerTypes
    {
        #region Public Fields

        /// <summary>
        /// Values paired with SolManIntermediateEventTriggerTypes CATCH and THROW.
        /// </summary>
        public const string CATCH = "AVTX_EV_TRIGGER_CATCHING";
        public const string THROW = "AVTX_EV_TRIGGER_THROWING";

        #endregion Public Fields
    }
}
