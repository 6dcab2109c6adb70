/*
 * Wraps a card number in a one-field JSON body under "card_number", stored unchanged.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class CardRequest
    {
        [JsonProperty("card_number")]
        public string CardNumber { get; set; }

        public CardRequest(string cardNumber)
        {
            CardNumber = cardNumber;
        }
    }
}
