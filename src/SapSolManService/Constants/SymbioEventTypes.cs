/*
 * SYMBIO event type codes, each prefixed AVTX_EV_TYPE_.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all possible symbio event types.
    /// </summary>
    public static class SymbioEventTypes
    {
        #region Public Fields

        /// <summary>
        /// Every SolManEventTypes constant except PARALLEL_EVENT_BASED has a same-named counterpart
        /// here, with PARALLELMULTIPLE matching PAR_MULTIPLE. The SolMan values are words such as
        /// Timer, while these are upper-case codes.
        /// </summary>
        public const string CANCEL = "AVTX_EV_TYPE_CANCEL";
        public const string COMPENSATION = "AVTX_EV_TYPE_COMPENSATION";
        public const string CONDITIONAL = "AVTX_EV_TYPE_CONDITIONAL";
        public const string ERROR = "AVTX_EV_TYPE_ERROR";
        public const string ESCALATION = "AVTX_EV_TYPE_ESCALATION";
        public const string LINK = "AVTX_EV_TYPE_LINK";
        public const string MESSAGE = "AVTX_EV_TYPE_MESSAGE";
        public const string MULTIPLE = "AVTX_EV_TYPE_MULTIPLE";
        /// <summary>
        /// NONE is a code in its own right, AVTX_EV_TYPE_NONE, not an empty value.
        /// </summary>
        public const string NONE = "AVTX_EV_TYPE_NONE";
        public const string PAR_MULTIPLE = "AVTX_EV_TYPE_PAR_MULTIPLE";
        public const string SIGNAL = "AVTX_EV_TYPE_SIGNAL";
        public const string TERMINATE = "AVTX_EV_TYPE_TERMINATE";
        public const string TIMER = "AVTX_EV_TYPE_TIMER";

        #endregion Public Fields
    }
}
