/*
 * Parses an order reply: id must be GUID text, idServer an integer.
 */
using Newtonsoft.Json;
using System;

namespace PluginInstance.DTOs
{
    [JsonObject("order")]
    public class BindlCreateOrderResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("idServer")]
        public int IdServer { get; set; }
    }
}
