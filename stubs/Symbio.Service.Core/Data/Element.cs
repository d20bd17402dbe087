// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// An element of the platform: attributes are kept by name, then by LCID (127 is the invariant
    /// culture, used for values that have no language).
    /// </summary>
    public class Element
    {
        public Guid? Id { get; set; }

        public Guid? VersionId { get; set; }

        public Guid? CreationId { get; set; }

        public string Type { get; set; }

        public string Stereotype { get; set; }

        public string FacetName { get; set; }

        /// <summary>
        /// Workflow state as the platform reports it; the attribute "state1" holds the same value.
        /// </summary>
        public string State { get; set; }

        public string ExpandUri { get; set; }

        public bool IsRootNode { get; set; }

        /// <summary>
        /// Sent with a write to make the element read-only (true) or writable again (false).
        /// </summary>
        public bool? SetReadOnly { get; set; }

        [JsonProperty(ItemConverterType = typeof(AttributeValuesConverter))]
        public Dictionary<string, Dictionary<int, object>> Attributes { get; set; } = new Dictionary<string, Dictionary<int, object>>();

        public Dictionary<int, string> DisplayNames { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Related elements by relation name.
        /// </summary>
        public Dictionary<string, List<Element>> Related { get; set; } = new Dictionary<string, List<Element>>();

        public List<Element> Children { get; set; } = new List<Element>();

        /// <summary>
        /// The shapes of the element's diagram.
        /// </summary>
        public List<Element> Content { get; set; } = new List<Element>();

        /// <summary>
        /// The ancestors of the element, from its parent up to the top of its tree.
        /// </summary>
        public List<Element> RootPath { get; set; } = new List<Element>();

        public List<Element> Versions { get; set; } = new List<Element>();

        /// <summary>
        /// Returns the value of the attribute in the given LCID converted to T, or default(T) when
        /// there is none.
        /// </summary>
        public T GetAttributeValue<T>(string name, int lcid = 127)
        {
            if (name == null || Attributes == null || !Attributes.TryGetValue(name, out var values) || values == null
                || !values.TryGetValue(lcid, out var value) || value == null)
                return default;
            if (value is T typed) return typed;
            if (value is JToken token) return token.ToObject<T>();
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return JToken.FromObject(value).ToObject<T>();
        }

        public void SetAttributeValue<T>(string name, T value)
        {
            SetAttributeValue(name, CultureInfo.InvariantCulture.LCID, value);
        }

        public void SetAttributeValue<T>(string name, int lcid, T value)
        {
            if (!Attributes.TryGetValue(name, out var values))
            {
                values = new Dictionary<int, object>();
                Attributes[name] = values;
            }
            values[lcid] = value;
        }
    }

    /// <summary>
    /// An element with typed properties, e.g. a shape of a diagram with its content properties.
    /// </summary>
    public class Element<T> : Element
    {
        public T Properties { get; set; }
    }
}
