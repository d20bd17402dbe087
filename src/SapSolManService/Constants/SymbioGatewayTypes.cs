/*
 * SYMBIO gateway rule type codes, all prefixed AVTX_RULE_TYPE_, with plain and event-based
 * variants for AND, OR and XOR, plus COMPLEX.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SYMBIO gateway types.
    /// </summary>
    public static class SymbioGatewayTypes
    {
        #region Public Fields

        /// <summary>
        /// The AND, OR and XOR split matches ruleAnd, ruleOr and ruleXor in
        /// SymbioRestDiagramElementTypes.
        /// </summary>
        public const string AND = "AVTX_RULE_TYPE_AND";
        public const string AND_EVENT_BASED = "AVTX_RULE_TYPE_AND_EVENT_BASED";
        public const string COMPLEX = "AVTX_RULE_TYPE_COMPLEX";
        public const string OR = "AVTX_RULE_TYPE_OR";
        public const string OR_EVENT_BASED = "AVTX_RULE_TYPE_EVENT_BASED";
        public const string XOR = "AVTX_RULE_TYPE_XOR";
        public const string XOR_EVENT_BASED = "AVTX_RULE_TYPE_XOR_EVENT_BASED";

        #endregion Public Fields
    }
}
