// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// The properties of one item of an element's content (a shape of its diagram).
    /// </summary>
    [JsonConverter(typeof(ContentPropertiesConverter))]
    public class ElementContentProperties
    {
        public Guid ShapeId { get; set; }

        /// <summary>
        /// The shapes that lead to this one.
        /// </summary>
        public List<Element<ElementContentProperties>> Predecessors { get; set; } = new List<Element<ElementContentProperties>>();
    }

    public class ShapeContentProperties : ElementContentProperties
    {
    }

    /// <summary>
    /// Content items of the platform are shapes, so their properties are read as
    /// ShapeContentProperties.
    /// </summary>
    internal class ContentPropertiesConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(ElementContentProperties).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var properties = new ShapeContentProperties();
            serializer.Populate(JObject.Load(reader).CreateReader(), properties);
            return properties;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
