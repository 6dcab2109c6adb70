/*
 * Maps a loyalty summary from JSON through Newtonsoft attributes; the snake_case keys map to
 * PascalCase properties, and bonuses_all is read into Bonuses.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlCardData
    {
        [JsonProperty("current_loyalty_name")]
        public string CurrentLoyaltyName { get; set; }
        [JsonProperty("current_loyalty_level")]
        public int CurrentLoyaltyLevel { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("bonus_percent")]
        public int BonusPercent { get; set; }
        [JsonProperty("bonuses_all")]
        public int Bonuses { get; set; }
    }
}
