using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Order line sent with loyalty calculations and payment reports.
    /// </summary>
    public class Product
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("count")]
        public decimal Count { get; set; }

        [JsonProperty("cost")]
        public decimal Cost { get; set; }
    }
}
