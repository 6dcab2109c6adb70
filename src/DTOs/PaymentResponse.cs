using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Result of a calculation: the sum after the discount, the discount and the bonuses that may
    /// be spent.
    /// </summary>
    public class PaymentResponse
    {
        [JsonProperty("total_sum")]
        public decimal TotalSum { get; set; }

        [JsonProperty("discount_sum")]
        public decimal DiscountSum { get; set; }

        [JsonProperty("bonuses_to_spent")]
        public decimal BonusesToSpent { get; set; }
    }
}
