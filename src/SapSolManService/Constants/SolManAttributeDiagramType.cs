/*
 * SolMan diagram type codes.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SolManAttributeDiagramType
    {
        public const string COLL = "COLL";
        public const string PROC = "PROC";
    }
}
