/*
 * Declares a creator that adds one Corona element under its parent into the JsonStructure, names
 * its complex custom attribute, and removes items from SolMan that Symbio deleted.
 */
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public interface ICoronaCreator
    {
        void AddCoronaElementToJsonStructure(JsonStructure jsonStructure, Element coronaParent, Element coronaElement, ExternalSystemDataSolMan systemData, string elementId);
        string GetNameOfComplexCustomAttribute();
        void RemoveSymbioDeletedItemsFromSolman(Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, string customAttributeName);
    }
}
