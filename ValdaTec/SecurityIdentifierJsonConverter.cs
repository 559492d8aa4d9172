using System;
using System.Security.Principal;
using Newtonsoft.Json;

namespace ValdaTec
{
    /// <summary>
    /// Writes a security identifier as its SDDL text ("S-1-5-21-...") and reads it back.
    /// </summary>
    public class SecurityIdentifierJsonConverter : JsonConverter<SecurityIdentifier>
    {
        public override void WriteJson(JsonWriter writer, SecurityIdentifier value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(value.Value);
            }
        }

        public override SecurityIdentifier ReadJson(JsonReader reader, Type objectType, SecurityIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            string text = reader.Value as string;
            return string.IsNullOrWhiteSpace(text) ? null : new SecurityIdentifier(text);
        }
    }
}
