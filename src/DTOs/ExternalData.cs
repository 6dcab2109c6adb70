/*
 * A name and value pair written as the JSON fields "name" and "value" and compared by value.
 * Equals and GetHashCode use exactly these two strings, so equal pairs always give equal hashes
 * and can be found again in hash-based collections.
 */
using Newtonsoft.Json;
using System;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// A named note attached to a service order, such as "NotFoundOrder".
    /// </summary>
    public class ExternalData : IEquatable<ExternalData>
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        public ExternalData()
        { }

        public ExternalData(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ExternalData);
        }

        public bool Equals(ExternalData other)
        {
            if (other == null)
            {
                return false;
            }

            // Ordinal, case-sensitive comparison; a null field matches only another null.
            return string.Equals(Name, other.Name) && string.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Value);
        }
    }
}
