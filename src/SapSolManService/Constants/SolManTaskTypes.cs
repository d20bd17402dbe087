namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan task types. The task types provided in this class can be used to determine what kind
    ///     of task was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManTaskTypes
    {
        #region Public Fields

        /// <summary>
        /// These are two-digit string codes, so the leading zero is part of the value. "00" is the
        /// default when no type applies.
        /// </summary>
        public const string BUSINESS_RULE = "07";
        public const string DEFAULT = "00";
        public const string MANUAL = "05";
        public const string RECEIVE = "02";
        public const string SCRIPT = "06";
        public const string SEND = "01";
        public const string SERVICE = "03";
        public const string USER = "04";

        #endregion Public Fields
    }
}
