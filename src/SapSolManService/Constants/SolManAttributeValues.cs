/*
 * SolMan attribute value codes.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SolManAttributeValues
    {
        public const string A = "A";
        public const string N = "N";
        public const string PROCESS = "Process";
    }
}
