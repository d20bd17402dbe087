namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known facet view names used for synching SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioFacetViewNames
    {
        /// <summary>
        /// View names, where case matters: "Detail" and "Table" are capitalized, "list" and "tree"
        /// are not.
        /// </summary>
        public const string DETAIL = "Detail";

        public const string FULL_DATA = "full";

        public const string LIST = "list";

        public const string TABLE = "Table";

        public const string TREE = "tree";
    }
}
