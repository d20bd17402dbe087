/*
 * Names of the "customSolman" attributes, one per SolMan connection setting.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class ExternalSystem
    {
        public const string SERVICE_URL = "customSolmanServiceUrl";
        public const string SOLMAN_BRANCH = "customSolmanBranch";
        public const string SOLMAN_GENERATEDOCUMENTLINKS = "customSolmanGenerateDocLinks";
        public const string SOLMAN_HEADERS = "customSolmanHttpHeaders";
        public const string SOLMAN_LANGUAGE = "customSolmanLanguage";
        public const string SOLMAN_LEGACYSYNC = "customSolmanLegacySync";
        public const string SOLMAN_LINK_DOCUMENT_TYPE = "customSolmanLinkDocumentType";
        public const string SOLMAN_PASSWORD = "customSolmanPassword";
        public const string SOLMAN_SOLUTION = "customSolmanSolution";
        public const string SOLMAN_SYNCPROCESSREFERENCES = "customSolmanSyncProcessReferences";
        public const string SOLMAN_URL = "customSolmanUrl";
        public const string SOLMAN_USERNAME = "customSolmanUsername";
    }
}
