namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known stereotype names. The stereotype names provided in this class can be used to determine what
    ///     kind of stereotype was synchronized from SolMan to SYMBIO.
    /// </summary>
    public static class SymbioStereotypeNames
    {
        /// <summary>
        /// Display names of stereotypes, which have to match the stereotype names on the platform.
        /// </summary>
        public const string APPLICATION = "SAP Logical Component Group";

        public const string APPLICATIONSERVICE = "SAP Executable";
    }
}
