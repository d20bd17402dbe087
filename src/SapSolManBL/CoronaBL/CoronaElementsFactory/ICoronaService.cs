/*
 * Declares the service that adds every Corona element of an element, or of a content element, to
 * the JsonStructure, and picks an ICoronaCreator by a type string.
 */
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public interface ICoronaService
    {
        void AddAllCoronaElements(JsonStructure jsonStructure, Element element, ExternalSystemDataSolMan systemData);

        void AddAllCoronaElementsForContentElements(JsonStructure jsonStructure, Element<ElementContentProperties> element,
            ExternalSystemDataSolMan systemData);

        ICoronaCreator CreateCoronaCreator(string type);
    }
}
