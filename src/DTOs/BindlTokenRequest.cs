/*
 * Wraps a token in a one-field JSON body under "token", stored as given.
 */
using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    public class BindlTokenRequest
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        public BindlTokenRequest(string token)
        {
            Token = token;
        }
    }
}
