/*
 * Holds one product line's data: product and optional size ids, amount, the chosen simple and
 * group modifiers, a comment and an optional price. Every property is settable, and the
 * constructor stores its arguments as given, null included.
 */
using System;
using System.Collections.Generic;

namespace PluginInstance.DTOs.Modifiers
{
    /// <summary>
    /// Order line with the modifiers chosen for it.
    /// </summary>
    class ProductItem
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Both modifier lists are stored by reference, so later changes the caller makes to them
        /// show through here.
        /// </summary>
        public List<ProductSimpleModifier> SimpleModifiers { get; set; }
        public List<ProductGroupModifier> GroupModifiers { get; set; }
        public string Comment { get; set; }
        public decimal? Price { get; set; }

        public ProductItem(Guid productId, Guid? sizeId, decimal amount, List<ProductSimpleModifier> simpleModifiers,
            List<ProductGroupModifier> groupModifiers, string comment, decimal? price)
        {
            ProductId = productId;
            SizeId = sizeId;
            Amount = amount;
            SimpleModifiers = simpleModifiers;
            GroupModifiers = groupModifiers;
            Comment = comment;
            Price = price;
        }
    }
}
