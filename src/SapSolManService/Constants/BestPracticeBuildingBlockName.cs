/*
 * Names of best-practice building blocks.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class BestPracticeBuildingBlockName
    {
        /// <summary>
        /// The same text as the CategoryId filter in ISapSolManApi.GetExecutablesAsync.
        /// </summary>
        public const string EXECUTABLE = "EXECUTABLES";
        public const string LOGICALCOMPONENTGROUP = "LCG";
    }
}
