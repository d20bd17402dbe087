/*
 * Declares conversion from the SolMan RootObject model into JsonStructure, and from JsonStructure
 * into text.
 */
using Newtonsoft.Json;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManService.SapSerialization
{
    public interface ISapSerializer
    {
        JsonStructure Deserialize(RootObject jsonRootStructure);

        string Serialize(JsonStructure jsonObject);
    }

    /// <summary>
    /// Repeats the four values of the public SolManJsonStructureElement, but these are visible only
    /// inside their own assembly.
    /// </summary>
    internal static class SerializationConstants
    {
        internal const string ELEMENTNAMES = "ELEMENT-NAMES";
        internal const string GRAPHIC = "Graphic";
        internal const string NODES = "NODES";
        internal const string NODESSTRUCTURE = "NODES-STRUCTURE";
    }
}
