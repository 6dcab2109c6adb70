// Stand-in of the POS host: an edit session records changes; SubmitChanges applies them in order.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace FrontApiStandIn
{
    public class NewOrderStub : INewOrderStub { public Order? Created; }
    public class NewDeliveryOrderStub : NewOrderStub, INewDeliveryOrderStub { }
    public class GuestStub : INewOrderGuestItemStub { public Guest? Created; }
    public class ProductItemStub : IOrderProductItemStub { public ProductItem? Created; }
    public class CompoundItemStub : IOrderCompoundItemStub { public CompoundItem? Created; }
    public class ComponentStub : IOrderCompoundItemComponentStub { public Component? Created; }
    public class PaymentItemStub : INewPaymentItemStub { public PaymentItem? Created; }

    public class SubmitResult : ISubmitResult
    {
        public IOrder Get(INewOrderStub stub) => ((NewOrderStub)stub).Created!;
    }

    public class EditSession : IEditSession
    {
        private readonly Terminal _terminal;
        private readonly List<Func<Order>> _changes = new();

        public EditSession(Terminal terminal) => _terminal = terminal;

        /// <summary>Applies the recorded changes in order and returns the orders they touched.</summary>
        internal List<Order> Apply()
        {
            var touched = _changes.Select(change => change()).Distinct().ToList();
            _changes.Clear();
            return touched;
        }

        private void Record(Func<Order> change) => _changes.Add(change);

        private static Order Resolve(IOrderStub order) => order as Order ?? ((NewOrderStub)order).Created
            ?? throw new InvalidOperationException("The order stub is not created yet.");

        private static Guest Resolve(IOrderGuestItemStub guest) => guest as Guest ?? ((GuestStub)guest).Created!;

        private static OrderItem Resolve(IOrderCookingItemStub item) =>
            item is ProductItemStub p ? p.Created! : ((CompoundItemStub)item).Created!;

        /// <summary>
        /// The waiter argument is ignored in this stub, unlike the real host, whose new order takes
        /// that user as its waiter; only the tables, the id and a fresh number reach the order.
        /// </summary>
        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, Guid? id, bool isBanquet, IUser waiter)
        {
            var stub = new NewOrderStub();
            Record(() => stub.Created = _terminal.AddOrder(new Order { Id = id ?? Guid.NewGuid(), Number = _terminal.NextNumber() }, tables));
            return stub;
        }

        /// <summary>
        /// The created, expectedDeliverTime, comment and isSelfService arguments are dropped in
        /// this stub, while the real delivery order keeps them as its own properties; here the
        /// order gets only its client, address, phone and order type, and it always sits at the
        /// terminal group's default table.
        /// </summary>
        public INewDeliveryOrderStub CreateDeliveryOrder(Guid? id, DateTime created, string phone, AddressDto address, DateTime expectedDeliverTime,
            IOrderType orderType, IClient client, IUser user, string? comment, bool isSelfService)
        {
            var stub = new NewDeliveryOrderStub();
            Record(() =>
            {
                var order = new DeliveryOrder { Id = id ?? Guid.NewGuid(), Number = _terminal.NextNumber(), Client = client, Address = address, Phone = phone, OrderType = orderType };
                order.Clients.Add(client);
                return stub.Created = _terminal.AddOrder(order, new[] { _terminal.Data.TerminalGroup.DefaultTable });
            });
            return stub;
        }

        public void SetOrderType(IOrderType orderType, IOrderStub order) =>
            Record(() => { var o = Resolve(order); o.OrderType = orderType; return o; });

        public INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var stub = new GuestStub();
            Record(() => { var o = Resolve(order); o.GuestList.Add(stub.Created = new Guest { Name = name }); return o; });
            return stub;
        }

        public void RenameOrderGuest(Guid guestId, string name, IOrder order) =>
            Record(() => { var o = Resolve(order); o.GuestList.First(g => g.Id == guestId).Name = name; return o; });

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
            Record(() => { var o = Resolve(order); o.ExternalData[key] = value; return o; });

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size = null, decimal? price = null)
        {
            var stub = new ProductItemStub();
            Record(() =>
            {
                var o = Resolve(order);
                o.ItemList.Add(stub.Created = new ProductItem { Owner = o, Guest = Resolve(guest), Product = product, Amount = amount, Size = size, Price = price ?? product.Price });
                return o;
            });
            return stub;
        }

        public IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size)
        {
            var stub = new CompoundItemStub();
            Record(() =>
            {
                var o = Resolve(order);
                o.ItemList.Add(stub.Created = new CompoundItem { Owner = o, Guest = Resolve(guest), Amount = 1, Size = size });
                return o;
            });
            return stub;
        }

        public IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price)
        {
            var stub = new ComponentStub();
            Record(() =>
            {
                var compound = ((CompoundItemStub)compoundItem).Created!;
                compound.Primary = stub.Created = new Component { Product = product, Price = price ?? product.Price };
                return Resolve(order);
            });
            return stub;
        }

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup? productGroup, IOrderStub order, IOrderItemStub item, decimal? price = null) =>
            Record(() =>
            {
                var modifiers = item is ComponentStub c ? c.Created!.Modifiers : Resolve((IOrderCookingItemStub)item).Modifiers;
                modifiers.Add(new ModifierItem { Product = product, ProductGroup = productGroup, Amount = amount, Price = price ?? product.Price });
                return Resolve(order);
            });

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) =>
            Record(() => { Resolve(item).Amount = amount; return Resolve(order); });

        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item) =>
            Record(() => { Resolve(item).Comment = comment; return Resolve(order); });

        public void DeleteOrderItem(IOrder order, IOrderRootItem item) =>
            Record(() => { ((OrderItem)item).Deleted = true; return Resolve(order); });

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items) =>
            Record(() =>
            {
                foreach (OrderItem item in items)
                {
                    item.Deleted = true;
                    item.Comment = comment;
                }
                return Resolve(order);
            });

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) =>
            Record(() => { var o = Resolve(order); o.DiscountList.Add(new DiscountItem { DiscountType = discountType, Sum = sum }); return o; });

        public void DeleteDiscount(IDiscountItem discount, IOrder order) =>
            Record(() => { var o = Resolve(order); o.DiscountList.Remove((DiscountItem)discount); return o; });

        public INewPaymentItemStub AddExternalPaymentItem(Guid paymentItemId, decimal sum, bool isProcessed, object? paymentData, object? itemData,
            IPaymentType paymentType, IOrderStub order, object? fiscalData)
        {
            var stub = new PaymentItemStub();
            Record(() =>
            {
                var o = Resolve(order);
                o.PaymentList.Add(stub.Created = new PaymentItem { Id = paymentItemId, Sum = sum, Type = paymentType, IsPrepay = isProcessed, Status = isProcessed ? PaymentStatus.Closed : PaymentStatus.Incoming });
                return o;
            });
            return stub;
        }
    }
}
