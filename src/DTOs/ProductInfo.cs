/*
 * Projects till menu products into id, name and price records for JSON.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Menu product sent with the nomenclature.
    /// </summary>
    public class ProductInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        public static IEnumerable<ProductInfo> GetProductsInfo(List<IProduct> products)
        {
            // Select is lazy: products are read only when the result is enumerated, so later
            // changes to the list show up. A null list throws ArgumentNullException at once.
            return products.Select(p => new ProductInfo
            {
                Id = p.Id,
                Name = p.Name,
                Price = p.Price
            });
        }
    }
}
