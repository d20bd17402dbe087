/*
 * Declares the creation of one diagram element from an element and its root, with a flag for
 * syncing sub-process references.
 */
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape;
namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory
{
    public interface IDiagramElementFactory
    {
        DiagramElement CreateDiagramElement(Element element, Element rootElement, bool synchronizeSubProcessReferences);
    }
}
