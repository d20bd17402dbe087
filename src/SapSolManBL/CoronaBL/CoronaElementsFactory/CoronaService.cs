/*
 * Dispatches an element's related items to the matching corona creator and then lets every
 * registered creator prune deleted items. Both public entry points share AddCorona and differ only
 * in which id becomes the base element id: Id for structure elements, CreationId for diagram
 * content elements. Creators are looked up among the injected instances by their runtime type
 * name. Errors are logged and rethrown, which stops processing of the remaining related items.
 */
using Serilog;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public class CoronaService : ICoronaService
    {
        private readonly IEnumerable<ICoronaCreator> _coronaCreatorServices;
        public CoronaService(IEnumerable<ICoronaCreator> coronaCreatorServices)
        {
            _coronaCreatorServices = coronaCreatorServices;
        }

        public void AddAllCoronaElements(JsonStructure jsonStructure, Element element, ExternalSystemDataSolMan systemData)
        {
            Log.Information("{method}: Started adding corona elements for structure element( ElementId='{id}' )", nameof(AddAllCoronaElements), element.Id);
            try
            {
                var elementId = Convert.ToString(element.Id);
                AddCorona(jsonStructure, element, systemData, elementId);
                Log.Information("{method}: Finished adding corona elements for structure element( ElementId='{id}' )", nameof(AddAllCoronaElements), elementId);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error adding corona elements for structure element( ElementId='{id}' ). {msg}", nameof(AddAllCoronaElements), element.Id, e.Message);
                throw;
            }
        }
        public void AddAllCoronaElementsForContentElements(JsonStructure jsonStructure, Element<ElementContentProperties> element, ExternalSystemDataSolMan systemData)
        {
            Log.Information("{method}: Started adding corona elements for diagram element( ElementId='{id}' )", nameof(AddAllCoronaElementsForContentElements), element.Id);
            try
            {
                var elementId = Convert.ToString(element.CreationId);
                AddCorona(jsonStructure, element, systemData, elementId);
                Log.Information("{method}: Finished adding corona elements for diagram element( ElementId='{id}' )", nameof(AddAllCoronaElementsForContentElements), element.Id);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error adding corona elements for diagram element( ElementId='{id}' ). {msg}", nameof(AddAllCoronaElementsForContentElements), element.Id, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Only the "guidelines" and "transactions" related-group keys have creators; any other
        /// key, or a creator type not registered, gives null and that group is skipped.
        /// </summary>
        public ICoronaCreator CreateCoronaCreator(string type)
        {
            return type switch
            {
                "guidelines" => GetCoronaCreator<DocumentCreator>(),
                "transactions" => GetCoronaCreator<ApplicationServiceCreator>(),
                _ => null,
            };
        }

        private void AddCorona(JsonStructure jsonStructure, Element element, ExternalSystemDataSolMan systemData, string elementId)
        {
            // With no element or no Related map the method returns at once, so the pruning loop
            // below does not run either.
            var relatedElements = element?.Related;
            if (relatedElements == null) return;

            foreach (var group in relatedElements)
            {
                var coronaCreator = CreateCoronaCreator(group.Key);
                if (coronaCreator != null)
                {

                    // Each related item is passed as the corona element, with the owning element
                    // as its parent and elementId as the base id.
                    group.Value.ForEach(x => coronaCreator.AddCoronaElementToJsonStructure(jsonStructure, element, x, systemData, elementId));
                }
            }
            // Pruning runs for every registered creator after all additions, even when the element
            // had no related group of that creator's key.
            foreach (var coronaCreator in _coronaCreatorServices)
            {
                var attributeName = coronaCreator.GetNameOfComplexCustomAttribute();
                coronaCreator.RemoveSymbioDeletedItemsFromSolman(element, jsonStructure, systemData, attributeName);
            }
        }

        private ICoronaCreator GetCoronaCreator<T>() where T : ICoronaCreator
        {
            var className = typeof(T).FullName;
            // Matches on the full type name of each instance, so a subclass registered instead of
            // T is not found.
            return _coronaCreatorServices.FirstOrDefault(x => x.GetType().FullName.Equals(className));
        }
    }
}
