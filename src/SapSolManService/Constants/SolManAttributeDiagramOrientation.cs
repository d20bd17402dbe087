/*
 * SolMan diagram orientation codes.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SolManAttributeDiagramOrientation
    {
        public const string HORZ = "HORZ";
        public const string VERT = "VERT";
    }
}
