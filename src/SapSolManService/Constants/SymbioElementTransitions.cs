namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Provides constants for the transitions needed to switch from one external element state to another.
    /// </summary>
    public static class SymbioElementTransitions
    {
        /// <summary>
        /// Transition names for moving an element between states. Main processes use their own
        /// transition into released.
        /// </summary>
        public const string MAINPROCESSINPROCESSTORELEASEDEXTERNAL = "MainProcessInProcessToReleasedExternal";

        public const string PROCESSTORELEASEDEXTERNAL = "InProcessToReleasedExternal";

        public const string RELEASEDTOEXPIREDEXTERNAL = "ReleasedToExpiredExternal";
    }
}
