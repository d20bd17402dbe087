/*
 * Prefixes for config store keys, each ending in an underscore and followed by a tenant id. For
 * example, STATUSSCOPE plus "t1" gives "statusScope_t1". Renaming a value changes the key, so
 * entries stored under the old text would no longer be found.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class ConfigStorePrefix
    {
        /// <summary>
        /// Connection and per-tenant setting keys.
        /// </summary>
        public const string BRANCH_ID = "branchId_";
        public const string BESTPRACTICE_CATEGORY_NUMBER = "bestPracticeCategoryNumber_";

        public const string COOKIES = "Cookies_";
        public const string EXTERNAL_SYSTEM_ID = "externalSystemId_";
        public const string GENERATE_DOC_LINKS = "generateDocLinks_";
        public const string PASSWORD = "password_";
        public const string SAP_PROCESSES_ROOT = "sapProcessesRoot_";
        public const string SCOPE_ID = "scopeId_";
        public const string SERVICE_URL = "serviceUrl_";
        public const string SOLMAN_HTTP_HEADERS = "solmanHttpHeaders_";
        public const string SOLMAN_LANGUAGE = "solmanLanguage_";
        public const string SOLMAN_URL = "solmanUrl_";
        public const string SOLUTION_ID = "solutionId_";
        public const string SYMBIO_LINK_DOC_TYPE = "symbioLinkDocType_";
        public const string SYMBIO_URL = "symbioUrl_";

        public const string SYNC_LEGACY = "legacyProcessSync_";
        public const string SYNC_REFERENCES = "syncReferences_";
        public const string SYSTEMS_ROOT = "systemsRoot_";

        public const string TOKEN = "token_";
        public const string USER = "userName_";
        public const string X_CSRF_TOKEN = "X-CSRF-Token_";

        /// <summary>
        /// Keys of the scope and library sync status that the controller reads through
        /// GetSyncStatus.
        /// </summary>
        public const string STATUSSCOPE = "statusScope_";
        public const string STATUSLIBRARY = "statusLibrary_";

        /// <summary>
        /// Library sync keys; the controller's POST writes the time and the info ones when the
        /// stereotype insert fails.
        /// </summary>
        public const string LAST_SYNC_LIBRARY = "lastSyncLibrary_";
        public const string LAST_SUCCESS_SYNC_LIBRARY = "lastSucessSyncLibrary_";
        public const string LAST_SYNC_INFO_LIBRARY = "lastSyncInfoLibrary_";

        /// <summary>
        /// Scope sync keys; the GET reads all three, and the POST writes only the info key.
        /// </summary>
        public const string LAST_SYNC_SCOPE = "lastSyncScope_";
        public const string LAST_SUCCESS_SYNC_SCOPE = "lastSucessSyncScope_";
        public const string LAST_SYNC_INFO_SCOPE = "lastSyncInfoScope_";

        public const string LAST_SYNC_INFO_SUBPROCESS = "lastSyncInfoSubProcess_";
    }
}
