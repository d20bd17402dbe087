/*
 * SYMBIO stereotype type keys for systems, applications, documents, roles and best practice tasks.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO stereotype types that are synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SymbioStereotypeTypes
    {
        /// <summary>
        /// The value adds Type to the element type applicationService.
        /// </summary>
        public const string APPLICATIONSERVICE = "applicationServiceType";
        public const string DOCUMENTTYPE = "knowledgeStructureDocumentType";
        /// <summary>
        /// The value system equals SymbioElementTypes.APPLICATION, while SYSTEMTYPE below is
        /// systemType. The two differ only by that suffix.
        /// </summary>
        public const string ITSYSTEMTYPE = "system";
        public const string LCG = "logicalComponentGroup";
        public const string ROLE_TYPE = "roleType";
        public const string SAPBESTPRACTICETASK = "sapbestpractice";
        public const string SAPBESTPRACTICETASKTYPE = "bestPracticeTaskType";
        public const string SAP_EXECUTABLE = "sapExecutable";
        public const string SAP_ROLE = "sapRole";
        public const string SYSTEMTYPE = "systemType";
    }
}
