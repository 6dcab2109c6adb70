using Newtonsoft.Json;
using System.Collections.Generic;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Report of a closed card order: its sum, the bonuses spent and its lines.
    /// </summary>
    public class PaymentInfo
    {
        [JsonProperty("card_number")]
        public string CardNumber { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("bonuses_used")]
        public decimal BonusesUsed { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }
    }
}
