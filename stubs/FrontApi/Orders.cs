// Stand-in of the POS host: orders held in memory with their items, guests, discounts and payments.
// Sums: an item is price x amount plus its modifiers; a flexible-sum discount is split over the
// live items in proportion to their sums.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;

namespace FrontApiStandIn
{
    public class Order : IOrder
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public int Number { get; init; }
        public OrderStatus Status { get; set; }
        public DateTime? BillTime { get; set; }
        public IOrderType OrderType { get; set; } = null!;
        public List<ITable> TableList { get; } = new();
        public List<OrderItem> ItemList { get; } = new();
        public List<Guest> GuestList { get; } = new();
        public List<PaymentItem> PaymentList { get; } = new();
        public List<DiscountItem> DiscountList { get; } = new();
        public List<IClient> Clients { get; } = new();
        public Dictionary<string, string> ExternalData { get; } = new();

        public IEnumerable<ITable> Tables => Snapshot(TableList);
        public IReadOnlyList<IPaymentItem> Payments => Snapshot(PaymentList);
        public IReadOnlyList<IOrderRootItem> Items => Snapshot(ItemList);
        public IReadOnlyList<IOrderGuestItem> Guests => Snapshot(GuestList);
        public IEnumerable<IDiscountItem> Discounts => Snapshot(DiscountList);

        public decimal FullSum
        {
            get { lock (Terminal.Sync) return ItemList.Where(i => !i.Deleted).Sum(i => i.Sum); }
        }

        public IEnumerable<IAppliedDiscountItem> AppliedDiscounts
        {
            get
            {
                lock (Terminal.Sync)
                {
                    var live = ItemList.Where(i => !i.Deleted && i.Sum > 0).ToList();
                    var full = live.Sum(i => i.Sum);
                    return DiscountList.Select(d =>
                    {
                        var sum = Math.Min(d.Sum, full);
                        var shares = new Dictionary<Guid, decimal>();
                        var left = sum;
                        for (var i = 0; i < live.Count; i++)
                        {
                            var share = i == live.Count - 1 ? left : Math.Round(sum * live[i].Sum / full, 2);
                            shares[live[i].Id] = share;
                            left -= share;
                        }
                        return (IAppliedDiscountItem)new AppliedDiscount(d, sum, shares);
                    }).ToList();
                }
            }
        }

        public decimal ResultSum => FullSum - AppliedDiscounts.Sum(d => d.DiscountSum);

        internal decimal DiscountShareOf(Guid itemId) =>
            AppliedDiscounts.Sum(d => d.DiscountSumByOrderItemId.TryGetValue(itemId, out var share) ? share : 0);

        private static List<T> Snapshot<T>(IEnumerable<T> items)
        {
            lock (Terminal.Sync) return items.ToList();
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public IClient Client { get; init; } = null!;
        public AddressDto Address { get; init; } = null!;
        public string Phone { get; init; } = "";
    }

    public abstract class OrderItem : IOrderRootItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public OrderItemStatus Status { get; set; }
        public DateTime? PrintTime { get; set; }
        public decimal Amount { get; set; }
        public string? Comment { get; set; }
        public Order Owner { get; init; } = null!;
        public Guest Guest { get; init; } = null!;
        public List<ModifierItem> Modifiers { get; } = new();
        public abstract decimal Sum { get; }
        public decimal ResultSum => Sum - Owner.DiscountShareOf(Id);

        protected decimal ModifiersSum => Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
    }

    public class ProductItem : OrderItem, IOrderProductItem
    {
        public IProduct Product { get; init; } = null!;
        public decimal Price { get; init; }
        public IProductSize? Size { get; init; }
        public override decimal Sum => Price * Amount + ModifiersSum;
        public decimal Cost => Sum;
        IOrderGuestItem IOrderProductItem.Guest => Guest;
        public IEnumerable<IOrderModifierItem> AssignedModifiers => Modifiers.Where(m => !m.Deleted).ToList();
    }

    public class CompoundItem : OrderItem, IOrderCompoundItem
    {
        public Component Primary { get; set; } = null!;
        public IProductSize? Size { get; init; }
        public override decimal Sum => (Primary?.Price ?? 0) * Amount + ModifiersSum + (Primary?.Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum) ?? 0);
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
    }

    public class Component : IOrderCompoundItemComponent
    {
        public IProduct Product { get; init; } = null!;
        public decimal Price { get; init; }
        public List<ModifierItem> Modifiers { get; } = new();
        /// <summary>The component's price for one compound item.</summary>
        public decimal ResultSum => Price;
        IEnumerable<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; init; } = null!;
        public IProductGroup? ProductGroup { get; init; }
        public decimal Price { get; init; }
        public decimal Amount { get; init; }
        public bool Deleted { get; set; }
        public decimal Cost => ResultSum;
        public decimal ResultSum => Price * Amount;
        public decimal? TaxPercent => null;
    }

    public class Guest : IOrderGuestItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public IClient? Client { get; init; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPrepay { get; init; }
        public IPaymentType Type { get; init; } = null!;
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; init; } = null!;
        public decimal Sum { get; init; }
    }

    public record AppliedDiscount(IDiscountItem Discount, decimal DiscountSum, IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId) : IAppliedDiscountItem;
}
