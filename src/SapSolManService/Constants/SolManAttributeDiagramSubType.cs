/*
 * SolMan diagram subtype codes.
 */
namespace SolManConnector.SapSolManService.Constants
{
    public static class SolManAttributeDiagramSubType
    {
        public const string ROLE = "ROLE";
        public const string SYST = "SYST";
    }
}
