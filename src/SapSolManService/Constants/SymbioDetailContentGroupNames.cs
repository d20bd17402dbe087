namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known detail content names used for synching SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioDetailContentGroupNames
    {
        /// <summary>
        /// Names of detail content groups that hold links.
        /// </summary>
        public const string EDITORLINKS = "editorLinks";

        public const string LINKS = "links";

        public const string VIEWERLINKS = "viewerLinks";
    }
}
