// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Symbio.Service.Core.Data
{
    /// <summary>
    /// Reads the values of one attribute (by LCID) as plain values: strings, numbers and booleans
    /// as such, and a list of link objects as Link[], the form the callers cast to.
    /// </summary>
    internal class AttributeValuesConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(Dictionary<int, object>);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var values = new Dictionary<int, object>();
            foreach (var property in JObject.Load(reader).Properties())
            {
                values[int.Parse(property.Name, CultureInfo.InvariantCulture)] = ToValue(property.Value);
            }
            return values;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Array when token.HasValues && token.First.Type == JTokenType.Object:
                    return token.ToObject<Link[]>();
                case JTokenType.Array:
                case JTokenType.Object:
                    return token;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
