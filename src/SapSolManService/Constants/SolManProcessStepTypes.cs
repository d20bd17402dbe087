namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan process step types. The process step types provided in this class can be used to
    ///     determine what kind of process step was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManProcessStepTypes
    {
        #region Public Fields

        /// <summary>
        /// SolMan process step names. Each has a numeric code in SolManTaskTypes and a platform
        /// type in SymbioProcessStepTypes.
        /// </summary>
        public const string BUSINESS_RULE = "BusinessRule";
        public const string MANUAL = "Manual";
        public const string RECEIVE = "Receive";
        public const string SCRIPT = "Script";
        public const string SEND = "Send";
        public const string SERVICE = "Service";
        public const string USER = "User";

        #endregion Public Fields
    }
}
