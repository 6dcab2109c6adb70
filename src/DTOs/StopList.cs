/*
 * Stop list body for JSON. The constructor starts it with an empty list, so ProductsStopList is
 * non-null unless it is set to null later.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PluginInstance.DTOs
{
    public class StopList
    {
        [JsonProperty("productsStopList")]
        public List<StopListProduct> ProductsStopList { get; set; }

        public StopList()
        {
            ProductsStopList = new List<StopListProduct>();
        }
    }
}
