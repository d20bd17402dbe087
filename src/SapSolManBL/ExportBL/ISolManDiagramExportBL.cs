/*
 * Declares the export of one Symbio diagram version to a SolMan diagram element within a
 * JsonStructure, with a caller-owned map of created diagrams shared across calls.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManBL.ImportBL;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.ExportBL
{
    public interface ISolManDiagramExportBL
    {
        void SynchronizeDiagram(ExternalSystemDataSolMan systemData, string symbioDiagramElementVersionId, string solManDiagramElementId, JsonStructure jsonStructure, Dictionary<string, string> createdDiagrams);
    }
}
