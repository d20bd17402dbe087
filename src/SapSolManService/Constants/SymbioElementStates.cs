namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known element state names used for synching SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioElementStates
    {
        /// <summary>
        /// The valid state is stored as "inEffect", not "valid".
        /// </summary>
        public const string EXPIRED = "expired";

        public const string INPROCESS = "inProcess";

        public const string RELEASED = "released";

        public const string VALID = "inEffect";
    }
}
