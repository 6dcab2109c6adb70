using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Card data stored in the order's external data under "Bindl card_number"; it is not sent to
    /// the service.
    /// </summary>
    public class OrderExternalData
    {
        [JsonProperty("idServer")]
        public int? IdServer { get; set; }

        [JsonProperty("cardNumber")]
        public string CardNumber { get; set; }

        [JsonProperty("discountPercent")]
        public decimal DiscountPercent { get; set; }

        [JsonProperty("isBindlOrder")]
        public bool IsBindlOrder { get; set; }

        public OrderExternalData()
        { }

        public OrderExternalData(int? idServer, string cardNumber, decimal discountPercent, bool isBindlOrder)
        {
            IdServer = idServer;
            CardNumber = cardNumber;
            DiscountPercent = discountPercent;
            IsBindlOrder = isBindlOrder;
        }

        /// <summary>
        /// Returns null for null, empty or unreadable text instead of throwing.
        /// </summary>
        public static OrderExternalData JsonDeserializer(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<OrderExternalData>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
