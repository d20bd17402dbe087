namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known proxy types that needed to synchronize SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioProxyTypes
    {
        /// <summary>
        /// Proxy type names. SUBPROCESSDIAGRAM equals SymbioObjectTypes.SUBPROCESSDIAGRAM.
        /// </summary>
        public const string DETAILPROCESSDIAGRAM = "DetailProcessDiagram";

        public const string GLOBALTASKCONTAINER = "GlobalTaskContainer";
        public const string ROLECONTAINER = "RoleContainer";
        public const string SUBPROCESSDIAGRAM = "SubProcessDiagram";
    }
}
