namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all SolMan diagram element types that should be transfered from SolMan to SYMBIO.
    /// </summary>
    public static class SolManDiagramElementTypes
    {
        #region Public Fields

        /// <summary>
        /// These values are compared against element types coming from SolMan. Types not listed
        /// here are not transferred.
        /// </summary>
        public const string ACTIVITY = "ACTIVITY";
        public const string ARTIFACT = "ARTIFACT";
        public const string CONDITION = "CONDITION";
        public const string DATAOBJECT = "DATAOBJECT";
        public const string EVENT = "EVENT";
        public const string GATEWAY = "GATEWAY";
        public const string LANE = "LANE";
        public const string POOL = "POOL";
        public const string REFERENCE = "REFERENCE";
        public const string SEQUENCEFLOW = "SEQUENCEFLOW";
        public const string SUBPROCESS = "SUBPROCESS";

        #endregion Public Fields
    }
}
