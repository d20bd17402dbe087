namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all possible SYMBIO item types. Item types are used to indicates how to treat a given id. Example: systems
    ///     must reference the actual system (ITTY), where as an states are referenced directly within each process as
    ///     leveraged elements.
    /// </summary>
    public static class SymbioItemTypes
    {
        #region Public Fields

        /// <summary>
        /// OTX_ and OT_ values are item types, and each one tells how an id is treated.
        /// </summary>
        public const string OTX_DETAIL_PROCESS = "OTX_DETAIL_PROCESS";
        public const string OTX_DOC_KNWLDG_CONTAINER = "OTX_DOC_KNWLDG_CONTAINER";
        public const string OTX_EV_END = "OTX_EV_END";
        public const string OTX_EV_INTERMEDIATE = "OTX_EV_INTERMEDIATE";
        public const string OTX_EV_START = "OTX_EV_START";
        public const string OTX_FUNC_CONTAINER = "OTX_FUNC_CONTAINER";
        /// <summary>
        /// Global tasks and their containers have separate item types, so a task and its container
        /// must not share one.
        /// </summary>
        public const string OTX_FUNC_GLOBAL = "OTX_FUNC_GLOBAL";
        public const string OTX_FUNC_GLOBAL_CONTAINER = "OTX_FUNC_GLOBAL_CONTAINER";
        public const string OTX_PERS_TYPE_CONTAINER = "OTX_PERS_TYPE_CONTAINER";
        public const string OTX_PROCESS_INTERFACE_PLACEHOLDER = "OTX_PROCESS_INTERFACE_PLACEHOLDER";
        public const string OTX_RULE_AND = "OTX_RULE_AND";
        public const string OTX_RULE_OR = "OTX_RULE_OR";
        public const string OTX_RULE_XOR = "OTX_RULE_XOR";
        public const string OTX_SUB_PROCESS = "OTX_SUB_PROCESS";
        public const string OTX_SUB_PROCESS_CONTAINER = "OTX_SUB_PROCESS_CONTAINER";
        /// <summary>
        /// These are the only OT_ values in this class; all others start with OTX_.
        /// </summary>
        public const string OT_DOC_KNWLDG = "OT_DOC_KNWLDG";
        public const string OT_FUNC = "OT_FUNC";
        public const string OT_PERS_TYPE = "OT_PERS_TYPE";

        #endregion Public Fields
    }
}
