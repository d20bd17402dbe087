/*
 * Each constant's value is the literal attribute key, so code names a key instead of repeating the
 * string. Because these are const, the values are copied into every assembly that uses them when
 * that assembly is built, so editing a value means rebuilding those assemblies.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all attribute types used to synchronize SAP SolMan data to SYMBIO elements.
    /// </summary>
    public static class SymbioAttributeTypes
    {
        /// <summary>
        /// Names and values follow no single pattern. The value is camel case and often worded
        /// differently from the name, as BEST_PRACTICE_TASK_GROUP_ID is customGroupid.
        /// </summary>
        public const string AUTHOR_NOTE = "authorNote";
        public const string BEST_PRACTICE_TASK_GROUP_ID = "customGroupid";
        /// <summary>
        /// The four BestPractice keys have no custom prefix, unlike most CUSTOM_ constants.
        /// </summary>
        public const string CUSTOM_BEST_PRACTICE_TASK_DESCRIPTION = "BestPracticeDescription";
        public const string CUSTOM_BEST_PRACTICE_TASK_ID = "BestPracticeId";
        public const string CUSTOM_BEST_PRACTICE_TASK_NAME = "BestPracticeName";
        public const string CUSTOM_BEST_PRACTICE_TASK_SYMBIO_ID = "BestPracticeSymbioId";
        public const string CUSTOM_DIAGRAM_TYPE = "customSolmandiagramtype";
        public const string CUSTOM_DOC_DOCUMENT_NODES_IDS = "customSolmandocumentnodesids";
        public const string CUSTOM_DOC_SOLMANDOCID = "customSolmandocumentid";
        public const string CUSTOM_DOC_SOLMAN_DOC_TYPE = "customSolmandocumenttype";
        public const string CUSTOM_DOC_SOLMAN_OWNERSHIP = "customSolmanownership";
        public const string CUSTOM_EXEC_EXECUTABLE_NODES_IDS = "customSolmanexecutablenodesids";
        public const string CUSTOM_EXECUTABLE_ACTION = "customExecutableaction";
        public const string CUSTOM_EXECUTABLE_OBJECT = "customExecutableobject";
        public const string CUSTOM_EXECUTABLE_TYPE = "customExecutabletype";
        public const string CUSTOM_RESPONSE_MESSAGE = "customSolmanresponsemessage";
        public const string CUSTOM_SAP_USER_ID = "customSapuserid";
        public const string CUSTOM_SOLMAN_GROUP_ID = "customSolmangroupid";
        public const string CUSTOM_SOLMAN_ID = "customSolmanid";
        public const string CUSTOM_SOLMAN_INITIALLY_SYNCED = "customSolmanInitialysynced";
        public const string CUSTOM_SOLMAN_PROCESS_STEP_ORIGINAL_ID = "customSolmanprocesssteporiginalid";
        /// <summary>
        /// The words in the value come in a different order from the name: the key reads
        /// processreferencestepid.
        /// </summary>
        public const string CUSTOM_SOLMAN_PROCESS_STEP_REFERENCE_ID = "customSolmanprocessreferencestepid";
        public const string CUSTOM_SOLMAN_TASKS_PSRS = "customSolmantaskspsrs";
        public const string DESCRIPTION = "description";
        /// <summary>
        /// DOCNODEID_TASKDUMMY and EXECNODEID_TASKDUMMY hold the short keys docNodeId and
        /// execNodeId, without the custom prefix.
        /// </summary>
        public const string DOCNODEID_TASKDUMMY = "docNodeId";
        public const string EXECNODEID_TASKDUMMY = "execNodeId";
        public const string GOTOURL = "gotoUrl";
        public const string ID = "id";
        public const string LINKS = "links";
        public const string NAME = "name";
        public const string REASON_FOR_REVISION = "reasonForRevision";
        /// <summary>
        /// The seven ROLE_ keys are the names from SymbioUserRoles with a role prefix and a capital
        /// first letter, so administrator becomes roleAdministrator.
        /// </summary>
        public const string ROLE_ADMINISTRATOR = "roleAdministrator";
        public const string ROLE_ANALYZER = "roleAnalyzer";
        public const string ROLE_APPROVER = "roleApprover";
        public const string ROLE_ARCHITECT = "roleArchitect";
        public const string ROLE_DEACTIVATED = "roleDeactivated";
        public const string ROLE_EDITOR = "roleEditor";
        public const string ROLE_VIEWER = "roleViewer";
        public const string STATE1 = "state1";
        public const string SYNCTOSOLMAN = "customSynctosolman";
        /// <summary>
        /// The key is funcType, and every SymbioTaskTypes value begins with that text, for example
        /// funcTypeUserTask.
        /// </summary>
        public const string TASKTYPE = "funcType";
        public const string VERSION = "version";
    }
}
