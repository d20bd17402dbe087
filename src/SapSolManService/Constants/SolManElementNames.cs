/*
 * Constant strings for the display names that mark nodes and groups in the SolMan solution
 * structure. The values hold spaces and mixed case, such as Process Step Library, so they only
 * match text written exactly that way.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known SolMan element names of the SolMan solution structure.
    /// </summary>
    public static class SolManElementNames
    {
        #region Public Fields

        public const string BUSINESSPROCESSES = "Business Processes";
        public const string DIAGRAM = "Diagrams";
        public const string DOCUMENTGROUP = "Documentation";
        public const string EXECGROUP = "Executable";
        /// <summary>
        /// Folder and Folders are separate values, and Process and Processes below are split the
        /// same way.
        /// </summary>
        public const string FOLDERELEMENTNAME = "Folder";
        public const string FOLDERS = "Folders";
        public const string LIBRARIES = "Libraries";
        public const string PROCESSELEMENTNAME = "Process";
        public const string PROCESSES = "Processes";
        public const string PROCESSSTEPSFOLDER = "Process Steps Folder";
        public const string PROCESSSTEPSGROUP = "Process Steps";
        public const string PROCESSSTEPSROOT = "Process Step Library";
        public const string SCENARIOELEMENTNAME = "Scenario";
        public const string SOLUTION = "Solution";
        public const string TESTGROUP = "Test Cases";

        #endregion Public Fields
    }
}
