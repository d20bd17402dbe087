using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManBL.Exceptions;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System;
using System.Linq;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory
{
    /// <summary>
    /// Diagram element factory class
    /// </summary>
    public class DiagramElementFactory : IDiagramElementFactory
    {
        private readonly ICoronaService _coronaService;
        private readonly ISymbioRestBL _symbioService;

        /// <summary>
        /// Constructor of the class for dependency injection.
        /// </summary>
        /// <param name="symbioService">Symbio processes service.</param>
        /// <param name="coronaService">The corona service.</param>
        public DiagramElementFactory(ISymbioRestBL symbioService, ICoronaService coronaService)
        {
            _symbioService = symbioService;
            _coronaService = coronaService;
        }

        /// <summary>
        /// Creates diagram element for given symbio element.
        /// </summary>
        /// <param name="element">Symbio element.</param>
        /// <param name="rootElement">Root document element.</param>
        /// <param name="synchronizeSubProcessReferences">Sets if sub-processes references need to be synchronized.</param>
        /// <returns>Created diagram element.</returns>
        public DiagramElement CreateDiagramElement(Element element, Element rootElement, bool synchronizeSubProcessReferences)
        {
            switch (element.Type)
            {
                case "evStart":
                    {
                        return new StartEvent(_symbioService);
                    }

                case "evEnd":
                    {
                        return new EndEvent(_symbioService);
                    }

                case "evIntermediate":
                    {
                        return new IntermediateEvent(_symbioService);
                    }

                case "ruleAnd":
                case "ruleOr":
                case "ruleXor":
                    {
                        return new Gateway(_symbioService);
                    }

                case "task":
                    {
                        // Plain tasks and global tasks share the same GlobalTask shape, so both
                        // get the same identifiers and are written back to Symbio.
                        return new GlobalTask(_symbioService, _coronaService);
                    }

                case "processInterfacePlaceholder":
                    {
                        return new Interface(_symbioService);
                    }

                case "globalTask":
                    {
                        return new GlobalTask(_symbioService, _coronaService);
                    }

                case "subProcess":
                    {
                        // When synchronizing, a sub-process that is not a direct child of the root or has content is added as sub-process, otherwise as Interface
                        if ((!rootElement.Children.Any(x => x.Id.Equals(element.Id)) || element.Content.Count != 0)
                            && synchronizeSubProcessReferences)
                        {
                            return new SubProcess(_symbioService);
                        }

                        return new Interface(_symbioService);
                    }

                case "scenario":
                    {
                        // The prefix is written back into the element's name attribute for locale
                        // 1033, so every later read of that name sees "Scenario_" in front;
                        // calling this twice for the same element would add the prefix twice.
                        string elementName = "Scenario_" + element.GetAttributeValue<string>("name", 1033);
                        element.SetAttributeValue<string>("name", 1033, elementName);
                        return new Interface(_symbioService);
                    }

                default:
                    {
                        // Any element type not listed above stops the export with a
                        // BusinessLogicException instead of being skipped.
                        var ex = $"{nameof(CreateDiagramElement)}: Diagram type {element.Type} not found.";
                        Serilog.Log.Error(ex);
                        throw new BusinessLogicException(ex);
                    }
            }
        }
    }
}
