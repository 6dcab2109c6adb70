/*
 * Represents an order modifier as an order item that also carries its product id and an integer
 * amount. It is built either from a modifier already on a front order, which it keeps, or from a
 * bare product id and amount.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace PluginInstance.DTOs.Modifiers
{
    class ProductSimpleModifier : OrderItem
    {
        public int Amount { get; set; }
        public Guid ProductId { get; set; }
        public IOrderModifierItem OrderModifierItem { get; }

        internal ProductSimpleModifier(IOrderModifierItem modifier, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts) : 
            base(
                modifier.Id, 
                modifier.Price,
                modifier.Cost, 
                modifier.ResultSum,
                modifier.TaxPercent,
                appliedDiscounts)
        {
            // The cast drops any fraction, so a modifier amount of 2.7 gives an Amount of 2.
            Amount = (int)modifier.Amount;
            ProductId = modifier.Product.Id;
            OrderModifierItem = modifier;
        }

        /// <summary>
        /// When built this way, OrderModifierItem stays null.
        /// </summary>
        public ProductSimpleModifier(Guid productId, int amount, string externalId = null, decimal? price = null)
           : base(externalId, amount, price, null)
        {
            ProductId = productId;
            Amount = amount;
        }
    }
}
