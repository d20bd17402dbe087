/*
 * SolMan attribute type codes as plain strings. A constant's name does not always match its value.
 * Several values start with an underscore while their names do not, for example JOB_NAME and
 * SMD_STATE. DESCRIPTION, USDESCRIPTION and SMD_DESCRIPTION are three distinct keys.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SolManAttributeTypes
    {
        public const string BSP_APP_ID = "BSPAPPID";
        public const string CRMWEBCLIENTLOGLINKID = "CRMWEBCLIENTLOGLINKID";
        public const string CRM_BSP_FRAMEID = "CRM_BSP_FRAMEID";
        public const string CUSTELEMENTID = "CUSTELEMENTID";
        public const string DESCRIPTION = "DESCRIPTION";
        public const string DIASUBTYPE = "DIASUBTYPE";
        public const string DIATASKTYPE = "DIATASKTYPE";
        public const string DIA_ORIENTATION = "DIA_ORIENTATION";
        public const string FIORI_ACTION = "FIORI_ACTION";
        public const string FIORI_SEMANTIC_OBJECT = "FIORI_SEMANTIC_OBJECT";
        public const string GENERATEDSOURCE = "GENERATEDSOURCE";
        public const string JOB_NAME = "_JOB_NAME";
        public const string KWOBJID = "KWOBJID";
        public const string LANGUAGE = "_LANGUAGE";
        public const string LOGCOMPID = "LOGCOMPID";
        public const string MEMO = "MEMO";
        public const string ORIGINAL_LANGUAGE = "_ORIGINAL_LANGUAGE";
        public const string PROGID = "PROGID";
        public const string SFDEEPLINK = "SFDEEPLINK";
        public const string SMD_DESCRIPTION = "_SMD_DESCRIPTION";
        public const string SMD_DOCTYPE = "_SMD_DOCTYPE";
        public const string SMD_STATE = "_SMD_STATE";
        public const string SOLCATEGORY = "SOLCATEGORY";
        public const string TCASSIGNMENTTYPE = "TCASSIGNMENTTYPE";
        public const string TCTYPE = "TCTYPE";
        /// <summary>
        /// The value has no underscore, unlike the constant name.
        /// </summary>
        public const string TEAM_MEMBER_ID = "TEAMMEMBERID";
        public const string TESTOBJALL = "TESTOBJALL";
        public const string TESTWEBLINK = "TESTWEBLINK";
        public const string TRANID = "TRANID";
        public const string URL = "URL";
        /// <summary>
        /// The value is "_DESCRIPTION", separate from DESCRIPTION above.
        /// </summary>
        public const string USDESCRIPTION = "_DESCRIPTION";
        public const string WDYAPPCONFIGID = "WDYAPPCONFIGID";
        public const string WDYAPPID = "WDYAPPID";
        public const string WDY_JAVA_SOLMANID = "WDY_JAVA_SOLMANID";
        public const string WEBLINK = "WEBLINK";
        public const string WEBLINKKEY = "WEBLINKKEY";
    }
}
