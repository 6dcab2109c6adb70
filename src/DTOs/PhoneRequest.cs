using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Wraps a phone number in a one-field JSON body under "phone", stored as given.
    /// </summary>
    public class PhoneRequest
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        public PhoneRequest(string phone)
        {
            Phone = phone;
        }
    }
}
