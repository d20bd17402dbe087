/*
 * PascalCase SYMBIO type names for documents, process houses, categories and process containers or
 * diagrams.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SymbioTypes
    {
        /// <summary>
        /// The value repeats knowledgeStructureDocument from SymbioElementTypes, but with a capital
        /// first letter.
        /// </summary>
        public const string DOCUMENT = "KnowledgeStructureDocument";
        public const string MAINPROCESSDIAGRAM = "MainProcessDiagram";
        public const string PROCESSHOUSE = "ProcessHouse";
        public const string SUBCATEGORY = "SubCategory";
        public const string SUBPROCESSCONTAINER = "SubProcessContainer";
        public const string SUBPROCESSDIAGRAM = "SubProcessDiagram";
    }
}
