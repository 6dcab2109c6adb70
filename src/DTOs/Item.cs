/*
 * Holds one order line as sent to Bindl: the line id, product id, amount and price, serialized
 * with the JSON names shown. A line can be copied, built from raw ids and values as is done for
 * compound items, or built from a product item of a front order. Equals lets lists of items be
 * compared with SequenceEqual.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Продукт.
    /// </summary>
    public class Item : IEquatable<Item>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("productId")]
        public string ProductId { get; set; }

        [JsonProperty("amount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal Amount { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        public Item()
        { }

        public Item(Item item)
        {
            Id = item.Id;
            ProductId = item.ProductId;
            Price = item.Price;
            Amount = item.Amount;
        }

        /// <summary>
        /// The line id may be null, and both ids are stored as their Guid text.
        /// </summary>
        public Item(Guid? id, Guid productId, decimal amount, decimal price)
        {
            Id = id.ToString();
            ProductId = productId.ToString();
            Amount = amount;
            Price = price;
        }

        public Item(IOrderProductItem orderProductItem)
        {
            Id = orderProductItem.Id.ToString();
            ProductId = orderProductItem.Product.Id.ToString();
            Amount = orderProductItem.Amount;
            Price = orderProductItem.Price;
        }


        public override bool Equals(object obj)
        {
            return Equals(obj as Item);
        }

        public bool Equals(Item other)
        {
            if (other == null)
            {
                return false;
            }

            // Decimals compare by value, so an Amount of 1.0 equals 1.00, while the ids must match
            // as exact strings.
            if ((Id == null ? other.Id == null : Id.Equals(other.Id))
                && Amount.Equals(other.Amount)
                && Price.Equals(other.Price)
                && ProductId.Equals(other.ProductId)
            )
            {
                return true;
            }

            return false;
        }
    }
}
