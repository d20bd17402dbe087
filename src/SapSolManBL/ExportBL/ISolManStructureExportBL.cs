/*
 * Declares two imports of a scope's process structure into Symbio, best-practice and
 * non-best-practice, the latter limited to one category id.
 */
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.ExportBL
{
    public interface ISolManStructureExportBL
    {
        bool ImportBestPracticeStructureToSymbio(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, string scopeName);

        bool ImportNonBestPracticeProcessStructureToSymbio(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, string scopeName, string categoryId);
    }
}
