using Newtonsoft.Json;
using System.Collections.Generic;
using SolManConnector.SapSolManService.HelperServices;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// Collects element display names serialized under the "D" key. Names are only appended, so
    /// repeated calls for the same id add duplicate entries.
    /// </summary>
    public class ElementNameHolder
    {
        /// <summary>
        /// Starts with an empty list so that callers can add names without checking for null.
        /// </summary>
        [JsonConstructor]
        public ElementNameHolder()
        {
            this.ElementNames = new List<ElementName>();
        }

        [JsonProperty("D")]
        public List<ElementName> ElementNames { get; set; }

        /// <summary>
        /// Sets an element name, creating a clean ExtSolManId
        /// </summary>
        /// <param name="elementChanged"></param>
        /// <param name="elementName"></param>
        public void SetElementName(Element elementChanged, string elementName = "")
        {
            // When the element has no Id, the stored external id stays empty instead of being
            // generated.
            string id = System.Convert.ToString(elementChanged.Id);
            string extSolManId = string.Empty;

            if (!string.IsNullOrEmpty(id))
                extSolManId = IdentityManager.GetSolManIds(id, "ELEMENT", 22);

            // A null or empty name falls back to the element's "name" attribute for locale 1033.
            // Language is always stored as "E".
            if(string.IsNullOrEmpty(elementName))
                elementName = elementChanged.GetAttributeValue<string>("name", 1033);

            ElementName elementNameObj = new ElementName(extSolManId, elementName, "E");
            this.ElementNames.Add(elementNameObj);
        }

        /// <summary>
        /// Sets an element name, using the supplied extSolManId
        /// </summary>
        /// <param name="elementSolManId"></param>
        /// <param name="elementChanged"></param>
        /// <param name="elementName"></param>
        public void SetElementName(string elementSolManId, Element elementChanged, string elementName = "")
        {
            // Same fallback as above, but the caller's id is stored as given. It is not generated
            // through IdentityManager.
            if (string.IsNullOrEmpty(elementName))
                elementName = elementChanged.GetAttributeValue<string>("name", 1033);

            ElementName elementNameObj = new ElementName(elementSolManId, elementName, "E");
            this.ElementNames.Add(elementNameObj);
        }

        /// <summary>
        /// Sets an element name, using the supplied extSolManId
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public void SetElementName(string id, string name)
        {
            // Both values are stored as given, with no fallback for an empty name.
            ElementName elementNameObj = new ElementName(id, name, "E");
            this.ElementNames.Add(elementNameObj);
        }

        
    }
}
