/*
 * Extends VersionConverter so that an empty JSON string and a null Version map to each other.
 * Other values go through the base conversion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    public class EmptyVersionConverter : VersionConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String && String.IsNullOrEmpty((String)reader.Value))
            {
                // The base converter would fail on an empty string, so that case is returned as
                // null here.
                return null;
            }
            return base.ReadJson(reader, objectType, existingValue, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                // Writes "" instead of JSON null, so readers get the same empty form this
                // converter accepts.
                writer.WriteValue(string.Empty);
                return;
            }
            base.WriteJson(writer, value, serializer);
        }
    }
}
