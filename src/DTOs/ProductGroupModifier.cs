using System;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Child modifier chosen from a group modifier of an order line.
    /// </summary>
    internal class ProductGroupModifier
    {
        public Guid ProductId { get; set; }
        public Guid GroupId { get; set; }
        public int Amount { get; set; }

        public ProductGroupModifier(Guid productId, Guid groupId, int amount)
        {
            ProductId = productId;
            GroupId = groupId;
            Amount = amount;
        }
    }
}
