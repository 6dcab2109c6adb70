using Newtonsoft.Json;
using System.Collections.Generic;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Request of a discount and bonus calculation for a card.
    /// </summary>
    public class PaymentDiscount
    {
        [JsonProperty("card_number")]
        public string CardNumber { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }
    }
}
