namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan gateway types. The gateway types provided in this class can be used to determine
    ///     what kind of gateway was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SolManGatewayTypes
    {
        #region Public Fields

        /// <summary>
        /// These are raw SolMan gateway types. The matching values on the modeling-platform side
        /// are in SymbioGatewayTypes.
        /// </summary>
        public const string COMPLEX = "Complex";
        public const string EVENT = "Event";
        /// <summary>
        /// The exclusive gateway is reported as "Marker", not "Exclusive".
        /// </summary>
        public const string EXCLUSIVE = "Marker";
        public const string EXCLUSIVE_EVENT_BASED = "StartEvent";
        public const string INCLUSIVE = "Inclusive";
        public const string NORMAL = "Normal";
        public const string PARALLEL = "Parallel";
        public const string PARALLEL_EVENT_BASED = "StartParallelEvent";

        #endregion Public Fields
    }
}
