namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all element event types used in SOLMan to SYMBIO processing
    /// </summary>
    public static class SymbioElementEvent
    {
        /// <summary>
        /// Event names that come with element changes.
        /// </summary>
        public const string ELEMENT_DELETED = "eventElementDeleted";
        public const string MANUAL = "eventManual";
        public const string WORKFLOW_STATE_CHANGED = "eventWorkflowStateChanged";
    }
}
