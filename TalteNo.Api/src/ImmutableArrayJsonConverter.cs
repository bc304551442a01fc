using System;
using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api
{
    /// <summary>
    /// Reads a JSON array into an ImmutableArray of its element type; a JSON null or a missing
    /// property gives the default (empty) array. The client only reads.
    /// </summary>
    internal class ImmutableArrayJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(ImmutableArray<>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return Activator.CreateInstance(objectType);
            }

            var items = serializer.Deserialize(reader, objectType.GetGenericArguments()[0].MakeArrayType());
            return Activator.CreateInstance(objectType, items);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
