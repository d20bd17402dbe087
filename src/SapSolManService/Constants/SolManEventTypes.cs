namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan event types. The event types provided in this class can used to determine what
    ///     kind of event was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManEventTypes
    {
        #region Public Fields

        /// <summary>
        /// These are SolMan event type values. Each maps to a value in SymbioEventTypes;
        /// PARALLEL_EVENT_BASED has no counterpart there.
        /// </summary>
        public const string CANCEL = "Cancel";
        public const string COMPENSATION = "Compensation";
        public const string CONDITIONAL = "Conditional";
        public const string ERROR = "Error";
        public const string ESCALATION = "Escalation";
        public const string LINK = "Link";
        public const string MESSAGE = "Message";
        public const string MULTIPLE = "Multiple";
        public const string NONE = "None";
        public const string PARALLELMULTIPLE = "ParallelMultiple";
        /// <summary>
        /// This value is the same as SolManGatewayTypes.PARALLEL_EVENT_BASED, so it cannot tell an
        /// event apart from a gateway by value alone.
        /// </summary>
        public const string PARALLEL_EVENT_BASED = "StartParallelEvent";
        public const string SIGNAL = "Signal";
        public const string TERMINATE = "Terminate";
        public const string TIMER = "Timer";

        #endregion Public Fields
    }
}
