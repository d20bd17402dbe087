/*
 * Declares one consolidation step over SolMan system data and a JsonStructure that reports success
 * as a bool.
 */
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.ConsolidationBL
{
    public interface ISolManConsolidateBL
    {
        bool ConsolidateProcessElements(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);
    }
}
