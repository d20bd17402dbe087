namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known user role constants used to map between SYMBIO and SAP SolMan. The constants should
    ///     contain the English term only.
    /// </summary>
    public static class SymbioUserRoles
    {
        /// <summary>
        /// English lowercase role names, each paired with a ROLE_ attribute key in
        /// SymbioAttributeTypes.
        /// </summary>
        public const string ADMINISTRATOR = "administrator";
        public const string ANALYZER = "analyzer";
        public const string APPROVER = "approver";
        public const string ARCHITECT = "architect";
        public const string DEACTIVATED = "deactivated";
        public const string EDITOR = "editor";
        public const string VIEWER = "viewer";
    }
}
