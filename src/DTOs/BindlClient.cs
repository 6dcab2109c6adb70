/*
 * Pairs a numeric client_id with a phone string for JSON mapping.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlClient
    {
        [JsonProperty("client_id")]
        public int ClientId { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }

    }
}
