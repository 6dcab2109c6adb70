using Newtonsoft.Json;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Card holder.
    /// </summary>
    public class User
    {
        [JsonProperty("fio")]
        public string Fio { get; set; }
    }
}
