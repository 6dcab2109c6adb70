/*
 * Holds a card record parsed from JSON, nesting a User and a BindlLoyalty object; register_date
 * stays a raw string, so its format is never checked here.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlCardInfo
    {
        [JsonProperty("card_id")]
        public string CardId { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("register_date")]
        public string RegisterDate { get; set; }

        [JsonProperty("user")]
        public User User { get; set; }

        [JsonProperty("loyalty")]
        public BindlLoyalty Loyalty { get; set; }
    }
}
