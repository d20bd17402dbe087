/*
 * SYMBIO shape type codes for diagram elements, mostly with the STX_ prefix.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO shape types that represent a diagram element that is provided to SYMBIO during synching
    ///     process.
    /// </summary>
    public static class SymbioShapeTypes
    {
        #region Public Fields

        /// <summary>
        /// Most entries pair with a SymbioItemTypes code by swapping the OTX_ prefix for STX_, as
        /// OTX_EV_END pairs with STX_EV_END.
        /// </summary>
        public const string STX_DETAIL_PROCESS = "STX_DETAIL_PROCESS";
        public const string STX_EV_END = "STX_EV_END";
        public const string STX_EV_INTERMEDIATE = "STX_EV_INTERMEDIATE";
        public const string STX_EV_START = "STX_EV_START";
        public const string STX_FUNC_CONDITION = "STX_FUNC_CONDITION";
        /// <summary>
        /// STX_FUNC_IF and STX_SUB_PROCESS_IF have no item type with the same suffix.
        /// </summary>
        public const string STX_FUNC_IF = "STX_FUNC_IF";
        public const string STX_PROCESS_INTERFACE_PLACEHOLDER = "STX_PROCESS_INTERFACE_PLACEHOLDER";
        public const string STX_RULE_AND = "STX_RULE_AND";
        public const string STX_RULE_OR = "STX_RULE_OR";
        public const string STX_RULE_XOR = "STX_RULE_XOR";
        public const string STX_SUB_PROCESS = "STX_SUB_PROCESS";
        public const string STX_SUB_PROCESS_IF = "STX_SUB_PROCESS_IF";
        /// <summary>
        /// ST_FUNC uses the ST_ prefix, like OT_FUNC in SymbioItemTypes.
        /// </summary>
        public const string ST_FUNC = "ST_FUNC";

        #endregion Public Fields
    }
}
