/*
 * PascalCase object type names for SYMBIO process containers and diagrams.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SymbioObjectTypes
    {
        #region Public Fields

        public const string MAINPROCESSCONTAINER = "MainProcessContainer";
        /// <summary>
        /// Four values repeat in SymbioTypes: MainProcessDiagram, SubCategory, SubProcessContainer
        /// and SubProcessDiagram.
        /// </summary>
        public const string MAINPROCESSDIAGRAM = "MainProcessDiagram";
        public const string SCENARIOCONTAINER = "ScenarioContainer";
        public const string SUBCATEGORY = "SubCategory";
        public const string SUBPROCESSCONTAINER = "SubProcessContainer";
        public const string SUBPROCESSDIAGRAM = "SubProcessDiagram";

        #endregion Public Fields
    }
}
