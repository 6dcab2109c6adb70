/*
 * Holds the money fields of one order line for derived types, filled in one of two ways. From a
 * till item, the Guid id and every sum are taken as given. From an external id, Cost and ResultSum
 * are worked out from price and amount, and Id and TaxPercent stay null.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace PluginInstance.DTOs.Modifiers
{
    /// <summary>
    /// Sums of an order line, taken from a till item or from an external id, amount and price.
    /// </summary>
    abstract class OrderItem
    {
        public Guid? Id { get; }
        public string ExternalId { get; }
        public decimal? Price { get; }
        public decimal Cost { get; }
        public decimal ResultSum { get; }
        public decimal? TaxPercent { get; }
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }

        protected OrderItem(Guid id, decimal price, decimal cost, decimal resultSum, decimal? taxPercent, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            Id = id;
            Price = price;
            Cost = cost;
            ResultSum = resultSum;
            TaxPercent = taxPercent;
            AppliedDiscounts = appliedDiscounts;
        }

        protected OrderItem(string externalId, int amount, decimal? price, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            ExternalId = externalId;
            Price = price;
            // A missing price counts as zero. Example: price 150 and amount 3 give Cost 450, and a
            // null price gives 0. ResultSum copies Cost, and the applied discounts passed in are
            // stored but not subtracted.
            Cost = (price ?? 0) * amount;
            ResultSum = Cost;
            AppliedDiscounts = appliedDiscounts;
        }
    }
}
