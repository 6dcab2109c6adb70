/*
 * One JSON entry of a stop list: a product id, a sale-allowed flag and an amount, all plain
 * settable values.
 */
using Newtonsoft.Json;
using System;

namespace PluginInstance.DTOs
{
    public class StopListProduct
    {
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("allowedForSale")]
        public bool AllowedForSale { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
