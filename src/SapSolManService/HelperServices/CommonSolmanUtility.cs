using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManService.HelperServices
{
    /// <summary>
    /// Reads values from SolMan structure nodes.
    /// </summary>
    public static class CommonSolmanUtility
    {
        /// <summary>
        /// The title of a best practice document node, from its DESCRIPTION.
        /// </summary>
        public static string GetDocumentNameFromNode(SectionNode documentNode) => documentNode?.GetAttributeValue("DESCRIPTION");

        /// <summary>
        /// The address of a best practice document node, from its URL.
        /// </summary>
        public static string GetUrlFromDocumentNode(SectionNode documentNode) => documentNode?.GetAttributeValue("URL");
    }
}
