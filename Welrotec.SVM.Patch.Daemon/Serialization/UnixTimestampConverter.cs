/*
 * Converts a DateTime to and from whole seconds since the Unix epoch in UTC. 0 stands for
 * DateTime.MinValue in both directions.
 */
using Newtonsoft.Json;
using System;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    public class UnixTimestampConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(DateTime);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A null token is rejected instead of being read as MinValue. Only an integer token is
            // accepted, and anything else falls through to the final throw.
            if (reader.TokenType == JsonToken.Null)
                throw new JsonSerializationException($"Cannot convert null value to {objectType}");
            if (reader.TokenType == JsonToken.Integer)
            {
                var unixTimestamp = (long)reader.Value;
                if (objectType == typeof(DateTime))
                    return unixTimestamp == 0 ? DateTime.MinValue : UnixEpoch.AddSeconds(unixTimestamp);
            }
            throw new JsonSerializationException($"Cannot convert {reader.ValueType} to {objectType}");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime dateTime)
            {
                // The cast to long drops fractional seconds, so 1.9 seconds after the epoch writes
                // 1. Times before the epoch give negative numbers.
                long unixTimestamp = dateTime == DateTime.MinValue ? 0 : (long)(dateTime - UnixEpoch).TotalSeconds;
                writer.WriteValue(unixTimestamp);
            }
            else
                throw new JsonSerializationException($"Unexpected value when converting to Unix timestamp. Expected DateTime, got {value.GetType()}");
        }

        private static DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
