/*
 * Wraps a BindlOrder under an order key with an optional token; Newtonsoft serializes the public
 * fields directly.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlOrderRequest
    {
        /// <summary>
        /// A null Token is omitted from the output.
        /// </summary>
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token;

        [JsonProperty("order")]
        public BindlOrder BindlOrder;

        public BindlOrderRequest()
        {
        }

        public BindlOrderRequest(BindlOrder bindlOrder, string token)
        {
            BindlOrder = bindlOrder;
            Token = token;
        }
    }
}
