namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     <para>This class defines all dummyGuids used for processing.</para>
    /// </summary>
    public static class SolManDummyGuids
    {
        #region Public Fields

        /// <summary>
        ///     indicates that the not needed alerts of the provided SolMan process don't need to be added to the list of global
        ///     tasks.
        /// </summary>
        public const string SAP_NON_SOLMAN_DUMMY_GUID = "a0391dc4-b88b-4f19-8bd7-9d4cbf157a35";

        /// <summary>
        ///     indicates that the alert is part of the SolMan portfolio and has to be imported as a global task.
        /// </summary>
        public const string SAP_SOLMAN_DUMMY_GUID = "91cd2622-5081-4795-88f5-a64e2a1cf496";

        #endregion Public Fields
    }
}
