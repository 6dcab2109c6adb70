/*
 * Describes a card's loyalty state from JSON, adding discount and chop progress to the card-data
 * fields. Here current_loyalty_level maps to a string, while BindlCardData reads the same key as
 * an int.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlLoyalty
    {
        [JsonProperty("current_loyalty_name")]
        public string CurrentName { get; set; }

        [JsonProperty("current_loyalty_level")]
        public string CurrentLoyaltyLevel { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("bonus_percent")]
        public int BonusPercent { get; set; }

        [JsonProperty("bonuses_all")]
        public int Bonuses { get; set; }

        [JsonProperty("discount_percent")]
        public int DiscountPercent { get; set; }

        [JsonProperty("chop_elements")]
        public int ChopElements { get; set; }

        [JsonProperty("chop_elements_to_complete")]
        public int ChopElementsToComplete { get; set; }

        /// <summary>
        /// The completed key maps to IsCompleted; if it is absent the value stays false.
        /// </summary>
        [JsonProperty("completed")]
        public bool IsCompleted { get; set; }
    }
}
