namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known group keys used for synching SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioGroupKey
    {
        /// <summary>
        /// Has the same value as SymbioFacetNames.ROLE.
        /// </summary>
        public const string ROLES = "Roles";
    }
}
