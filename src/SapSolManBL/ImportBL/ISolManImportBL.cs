/*
 * Declares the building of a JsonStructure with an element's root path, either in general or for
 * processes, and a check of an element's process structure.
 */
using Symbio.Service.Core.Data;
using Serilog;
using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.ImportBL
{
    public interface ISolManImportBL
    {
        JsonStructure CreateElementJsonStructureWithRootPath(Element element, ExternalSystemDataSolMan systemData);

        JsonStructure CreateElementJsonStructureWithRootPathForProcesses(Element element, ExternalSystemDataSolMan systemData);

        bool ValidateProcessStructure(Element element);
    }
}
