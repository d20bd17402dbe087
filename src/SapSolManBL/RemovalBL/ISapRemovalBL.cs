/*
 * Declares the removal steps: read the whole structure, check whether changed elements exist in
 * SolMan, and mark elements for deletion.
 */
using Symbio.Service.Core.Data;
using Serilog;
using SolManConnector.Models;
using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManService;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.RemovalBL
{
    public interface ISapRemovalBL
    {
        bool CheckIfElementExistsInSolMan(ElementCollection elementChangedData, JsonStructure jsonStructure);

        JsonStructure GetWholeStructure(ExternalSystemDataSolMan systemData);

        /// <summary>
        /// Returns a JsonStructure for the changed elements, built from the structure passed in.
        /// </summary>
        JsonStructure MarkElementsForDeletion(ElementCollection elementChangedData, JsonStructure jsonStructure);
    }
}
