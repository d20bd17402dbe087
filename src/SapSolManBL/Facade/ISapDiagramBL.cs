/*
 * Declares the syncs of one diagram and of one sub-process, both within a JsonStructure for a root
 * element. Each takes the dummy SolMan ids; the sub-process sync also takes a map of process child
 * groups.
 */
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManBL.ImportBL;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.Models;
using System.Collections.Generic;
using Serilog;
using SolManConnector.Controllers;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape;
using System.Web;
using SolManConnector.SapSolManService.Constants;

namespace SolManConnector.SapSolManBL.Facade
{
    public interface ISapDiagramBL
    {
        /// <summary>
        /// The dummy ids object is passed in by the caller, so calls made with the same object
        /// share it.
        /// </summary>
        void SynchronizeDiagram( Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData,
            Element rootElement, DummySolManIds dummySolManIds);

        void SynchronizeSubProcess(Element processDiagramElement, Element mainProcessElement,
            JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, Element rootElement,
            DummySolManIds dummySolManIds, Dictionary<string, string> processChildGroups);
    }
}
