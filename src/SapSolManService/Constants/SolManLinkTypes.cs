namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan link types. The types provided in this class can be used to determine what kind of
    ///     link was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManLinkTypes
    {
        #region Public Fields

        /// <summary>
        /// Single-letter codes: "A" is an association and "S" is a sequence flow.
        /// </summary>
        public const string ASSOCIATION = "A";
        public const string SEQUENCEFLOW = "S";

        #endregion Public Fields
    }
}
