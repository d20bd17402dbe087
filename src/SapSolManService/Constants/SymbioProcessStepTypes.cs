namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO process step types (SBP types) that can be transferred from SolMan to SYMBIO.
    /// </summary>
    public static class SymbioProcessStepTypes
    {
        /// <summary>
        /// Platform process step types paired with SolManProcessStepTypes by the same constant
        /// name.
        /// </summary>
        public const string BUSINESS_RULE = "AVTX_FUNC_TYPE_BUSINESS_RULE";
        public const string MANUAL = "AVTX_FUNC_TYPE_MANUAL";
        public const string RECEIVE = "AVTX_FUNC_TYPE_RECEIVE";
        public const string SCRIPT = "AVTX_FUNC_TYPE_SCRIPT";
        public const string SEND = "AVTX_FUNC_TYPE_SEND";
        public const string SERVICE = "AVTX_FUNC_TYPE_SERVICE";
        public const string USER = "AVTX_FUNC_TYPE_USER";
    }
}
