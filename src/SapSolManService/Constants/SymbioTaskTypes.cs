namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO task types that are transferred during SolMan to SYMBIO synchronization process.
    /// </summary>
    public static class SymbioTaskTypes
    {
        /// <summary>
        /// Task type values written to the funcType attribute, one for each process step type.
        /// </summary>
        public const string BUSINESS_RULE_TASK = "funcTypeBusinessRuleTask";
        public const string MANUAL_TASK = "funcTypeManualTask";
        public const string RECEIVE_TASK = "funcTypeReceiveTask";
        public const string SCRIPT_TASK = "funcTypeScriptTask";
        public const string SEND_TASK = "funcTypeSendTask";
        public const string SERVICE_TASK = "funcTypeServiceTask";
        public const string USER_TASK = "funcTypeUserTask";
    }
}
