/*
 * Turns a front order into the snapshot that the plugin serializes for Bindl, with JSON names
 * fixed by the attributes. A fresh snapshot is derived wholly from the order. The merging
 * constructor rebuilds from the order but keeps what the previous snapshot already settled: the
 * server id, payment type, a paid or final status, the customer, external data and any positive
 * sums. The third constructor copies a snapshot. Each private helper derives one field, and Equals
 * compares every field, with lists compared element by element in order.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using PluginInstance.Enums;
using PluginInstance.Extensions;
using PluginInstance.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.DTOs
{
    public class BindlOrder : IEquatable<BindlOrder>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Read from the card external data; null when there is none or it cannot be parsed.
        /// </summary>
        [JsonProperty("idServer")]
        public int? IdServer { get; set; }

        [JsonProperty("tableId")]
        public string TableId { get; set; }

        [JsonProperty("address", NullValueHandling = NullValueHandling.Ignore)]
        public BindlAddress BindlAddress { get; set; }

        [JsonProperty("customer", NullValueHandling = NullValueHandling.Ignore)]
        public BindlCustomer Customer { get; set; }

        [JsonProperty("items")]
        public List<Item> Items { get; set; }

        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("payStatus")]
        public string PayStatus { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("payments", NullValueHandling = NullValueHandling.Ignore)]
        public List<BindlPayment> Payments { get; set; }

        /// <summary>
        /// These sums are fields rather than properties but are still serialized through their
        /// attributes; a zero here makes the merging constructor recompute the value.
        /// </summary>
        [JsonProperty("discountSum")]
        public decimal DiscountSum = 0;

        [JsonProperty("bonusSum")]
        public decimal BonusSum = 0;

        [JsonProperty("resultSum")]
        public decimal ResultSum = 0;

        [JsonProperty("externalData", NullValueHandling = NullValueHandling.Ignore)]
        public List<ExternalData> ExternalData { get; set; }

        public BindlOrder()
        { }

        public BindlOrder(IOrder order)
        {
            Id = order.Id.ToString();
            Items = GetItems(order);
            // First throws when the order has no table, so every order passed in needs at least
            // one; the table number is stored as text.
            TableId = order.Tables.First().Number.ToString();
            IdServer = GetIdServer(order);
            BindlAddress = order is IDeliveryOrder deliveryOrder ? new BindlAddress(deliveryOrder) : null;
            // Without prior data the customer comes only from card lookups, so all its fields may
            // be null.
            Customer = new BindlCustomer(order);
            PaymentType = GetPaymentType(order.Payments);
            PayStatus = GetPayStatus(order);
            Payments = GetPayments(order.Payments);
            Status = GetBindlOrderStatus(order);
            ExternalData = new List<ExternalData>();
            DiscountSum = GetDiscounts(order);
            BonusSum = GetBonuses(order);
            ResultSum = GetResultSum(order);
        }

        public BindlOrder(IOrder order, BindlOrder bindlOrder)
        {
            Id = order.Id.ToString();
            Items = GetItems(order, bindlOrder);
            TableId = order.Tables.First().Number.ToString();
            // The server id is not re-read from the order here, only carried over from the
            // previous snapshot.
            IdServer = bindlOrder?.IdServer;
            BindlAddress = order is IDeliveryOrder deliveryOrder ? new BindlAddress(deliveryOrder) : bindlOrder?.BindlAddress;
            // A stored customer wins; the card lookup runs only when none was kept.
            Customer = bindlOrder?.Customer ?? new BindlCustomer(order, bindlOrder);
            PaymentType = GetPaymentType(order.Payments, bindlOrder);
            PayStatus = GetPayStatus(order, bindlOrder);
            Payments = GetPayments(order.Payments);
            Status = GetBindlOrderStatus(order, bindlOrder);
            ExternalData = bindlOrder?.ExternalData == null ? new List<ExternalData>() : new List<ExternalData>(bindlOrder.ExternalData);
            // A positive stored sum is kept, while zero or a missing snapshot triggers
            // recomputation; for example, a stored DiscountSum of 0 with a flexible discount of
            // 150 on the order becomes 150.
            DiscountSum = bindlOrder?.DiscountSum > 0 ? bindlOrder.DiscountSum : GetDiscounts(order);
            BonusSum = bindlOrder?.BonusSum > 0 ? bindlOrder.BonusSum : GetBonuses(order);
            ResultSum = bindlOrder?.ResultSum > 0 ? bindlOrder.ResultSum : GetResultSum(order);
        }

        public BindlOrder(BindlOrder bindlOrder)
        {
            Id = bindlOrder.Id;
            // Items are read without a null check, so the source must have a list; the new list
            // holds the same Item objects, and Customer and BindlAddress are shared as well.
            Items = new List<Item>(bindlOrder.Items);
            TableId = bindlOrder.TableId;
            IdServer = bindlOrder?.IdServer;
            BindlAddress = bindlOrder?.BindlAddress;
            Customer = bindlOrder.Customer;
            PaymentType = bindlOrder.PaymentType;
            PayStatus = bindlOrder.PayStatus;
            // Payments stay null when the source has none, unlike ExternalData, which always
            // becomes a list.
            Payments = bindlOrder?.Payments == null ? null : new List<BindlPayment>(bindlOrder.Payments);
            Status = bindlOrder.Status;
            ExternalData = bindlOrder?.ExternalData == null ? new List<ExternalData>() : new List<ExternalData>(bindlOrder.ExternalData);
            DiscountSum = bindlOrder != null ? bindlOrder.DiscountSum : 0;
            BonusSum = bindlOrder != null ? bindlOrder.BonusSum : 0;
            ResultSum = bindlOrder != null ? bindlOrder.ResultSum : 0;
        }

        #region Для InMemory

        /// <summary>
        /// Получает список продуктов для заказа Биндл из элемента официанта.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        /// <returns>Список позиций заказа Биндл.</returns>
        public static List<Item> GetItems(IOrder order, BindlOrder bindlOrder = null)
        {
            // Only product items and compound items are sent; any other kind in order.Items is
            // skipped.
            var items = order.Items.OfType<IOrderProductItem>().ToList();

            // For a deleted order with no live product item, the previous snapshot's items, when
            // it has any, are returned as that same list instance, so the last known contents
            // survive.
            if (order.Status == OrderStatus.Deleted && items.Where(i => !i.Deleted).Count() == 0 && bindlOrder != null && bindlOrder.Items.Count > 0)
            {
                return bindlOrder.Items;
            }

            var bindlItems = new List<Item>();

            (items.Where(i => !i.Deleted))?.ToList()?.ForEach(i =>
            {
                // Product lines take the item's Price, while compound lines below take the primary
                // component's ResultSum.
                bindlItems.Add(new Item(i));
            });
            // A compound item goes as its primary component's product, as the app orders it.
            order.Items.OfType<IOrderCompoundItem>().Where(i => !i.Deleted).ToList().ForEach(i => bindlItems.Add(new Item(i.Id, i.PrimaryComponent.Product.Id, i.Amount, i.PrimaryComponent.ResultSum)));

            // Product lines come before compound lines, which matters to Equals because lists are
            // compared in order.
            return new List<Item>(bindlItems);
        }

        /// <summary>
        /// Получает id сервера из данных заказа.
        /// </summary>
        private int? GetIdServer(IOrder order)
        {
            // Bad JSON under the card key is logged and treated as no server id instead of
            // stopping construction.
            try
            {
                var orderExternalData = order.TryGetOrderExternalDataByKey("Bindl card_number");
                if (orderExternalData == null)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<OrderExternalData>(orderExternalData)?.IdServer;

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {nameof(JsonConvert.DeserializeObject)}.", ex);
                return null;
            }
        }

        /// <summary>
        /// Each payment becomes one BindlPayment in the same order; a null list gives an empty one.
        /// </summary>
        private List<BindlPayment> GetPayments(IReadOnlyList<IPaymentItem> payments)
        {
            var paymentsList = new List<BindlPayment>();

            if (payments != null)
            {
                payments.ToList().ForEach(item =>
                {
                    paymentsList.Add(new BindlPayment(item));
                });
            }

            return new List<BindlPayment>(paymentsList);
        }

        /// <summary>
        /// Получает статус оплаты.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        /// <param name="bindlOrder">Текущий заказ Биндл.</param>
        /// <returns>Статус оплаты.</returns>
        private string GetPayStatus(IOrder order, BindlOrder bindlOrder = null)
        {
            var payments = order.Payments;

            // A paid status, by client or by admin, is final and kept whatever the order now
            // shows.
            if (bindlOrder != null)
            {
                if (bindlOrder?.PayStatus == BindlPaymentStatus.PaidByClient.DisplayName() || bindlOrder?.PayStatus == BindlPaymentStatus.PaidByAdmin.DisplayName())
                {
                    return bindlOrder.PayStatus;
                }
            }

            // For an order already known to Bindl, the order is re-read by id. PaidByClient is set
            // only when the stored status is NotPaid and the payments, taken from the order as
            // passed in, exactly match the sum of the re-read product items. For example, items of
            // 300 and 200 with payments of 500 turn NotPaid into PaidByClient, while payments of
            // 400 keep NotPaid.
            if (bindlOrder != null && !string.IsNullOrEmpty(bindlOrder.Id))
            {
                order = PluginContext.Operations.TryGetOrderById(order.Id);

                var orderSum = order.Items.OfType<IOrderProductItem>().Select(c => c.ResultSum).Sum();

                var paymentSum = payments.Select(c => c.Sum).Sum();

                if (paymentSum != 0 && orderSum == paymentSum && bindlOrder.PayStatus == BindlPaymentStatus.NotPaid.DisplayName())
                {
                    return BindlPaymentStatus.PaidByClient.DisplayName();
                }

                return bindlOrder.PayStatus;
            }
            else if (payments.Count > 0 && payments.All(p => p.Status == PaymentStatus.Closed))
            {
                return BindlPaymentStatus.PaidByClient.DisplayName();
            }

            return BindlPaymentStatus.NotPaid.DisplayName();
        }

        /// <summary>
        /// Получает тип оплаты.
        /// </summary>
        /// <param name="payments">Данные об оплатах.</param>
        ///  <param name="bindlOrder">Текущий заказ Биндл.</param>
        /// <returns>Тип оплаты.</returns>
        private string GetPaymentType(IReadOnlyList<IPaymentItem> payments, BindlOrder bindlOrder = null)
        {
            // Once a snapshot exists, its payment type is kept even if the payments have changed
            // since.
            if (bindlOrder != null)
            {
                return bindlOrder.PaymentType;
            }
            else if (payments.FirstOrDefault(p => p.IsPrepay) != null)
            {
                return BindlPaymentType.Prepay.DisplayName();
            }
            else if (!payments.All(p => p.Status == PaymentStatus.Incoming || p.Status == PaymentStatus.Closed))
            {
                return BindlPaymentType.NoPay.DisplayName();
            }
            else
            {
                return BindlPaymentType.AfterPay.DisplayName();
            }
        }

        /// <summary>
        /// Получает статус заказа Биндл.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        ///  <param name="bindlOrder">Текущий заказ Биндл.</param>
        /// <returns>Статус заказа Биндл.</returns>
        private string GetBindlOrderStatus(IOrder order, BindlOrder bindlOrder = null)
        {
            // Canceled and Finished are terminal: once stored they are not replaced.
            if (bindlOrder != null &&
                (bindlOrder?.Status == BindlOrderStatus.Canceled.DisplayName() || bindlOrder?.Status == BindlOrderStatus.Finished.DisplayName()))
            {
                return bindlOrder.Status;
            }

            // For a delivery order only DeliveryStatus.Deleted cancels it, while closing follows
            // either the delivery or the order status; any other state goes on to the item check.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (deliveryOrder == null || deliveryOrder.DeliveryStatus == DeliveryStatus.Deleted)
                {
                    return BindlOrderStatus.Canceled.DisplayName();
                }
                else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Closed || order.Status == OrderStatus.Closed)
                {
                    return BindlOrderStatus.Finished.DisplayName();
                }
            }
            else
            {
                if (order == null || order.Status == OrderStatus.Deleted)
                {
                    return BindlOrderStatus.Canceled.DisplayName();
                }
                if (order.Status == OrderStatus.Closed)
                {
                    return BindlOrderStatus.Finished.DisplayName();
                }
            }

            var orderItems = new List<IOrderProductItem>(order.Items.OfType<IOrderProductItem>());

            // An order with at least one printed product item counts as Accepted; otherwise it is
            // still Created.
            if (orderItems.Count > 0 && orderItems.Where(i => i.PrintTime != null)?.Count() > 0)
            {
                return BindlOrderStatus.Accepted.DisplayName();
            }

            return BindlOrderStatus.Created.DisplayName();
        }

        /// <summary>
        /// Получает сумму начисленных бонусов.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        /// <returns>Сумма начисленных бонусов.</returns>
        private decimal GetBonuses(IOrder order)
        {
            // Only the first payment of each plugin payment type is counted; for example, 50 in
            // external bonuses plus 30 in loyalty points gives 80.
            var bindlBonus = order.Payments?.FirstOrDefault(p => p.Type.Id == PluginInstance.BindlExternalBonusPayment.Id)?.Sum ?? 0;
            var bindlBonusLoyalty = order.Payments?.FirstOrDefault(p => p.Type.Id == PluginInstance.BindlLoyaltyPayment.Id)?.Sum ?? 0;
            return bindlBonus + bindlBonusLoyalty;
        }

        /// <summary>
        /// Получает сумму скидки.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        /// <returns>Сумма скидки.</returns>
        private decimal GetDiscounts(IOrder order)
        {
            // Only the first applied discount of the flexible type named in the settings is taken;
            // without one the sum is 0.
            return order.AppliedDiscounts?.FirstOrDefault(d => d.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId)?.DiscountSum ?? 0;
        }

        /// <summary>
        /// Получает итоговую сумму заказа.
        /// </summary>
        /// <param name="order">Заказ Iiko.</param>
        /// <returns>Итоговая сумма заказа.</returns>
        private decimal GetResultSum(IOrder order)
        {
            // Paid money takes precedence: payments of 300 and 200 give 500. The order's own
            // ResultSum is used only when there are no payments or they total zero.
            var sum = order.Payments?.Select(p => p.Sum)?.Sum() ?? 0;

            if (sum != 0)
            {
                return sum;
            }

            return order.ResultSum;
        }
        #endregion

        #region Для Equal

        public override bool Equals(object obj)
        {
            return Equals(obj as BindlOrder);
        }

        public bool Equals(BindlOrder other)
        {
            if (other == null)
            {
                return false;
            }

            // Strings and nullable ids compare by value, Customer and BindlAddress through their
            // own Equals, and lists with SequenceEqual, so the same items in another order make
            // two snapshots unequal.
            if ((Id == null ? other.Id == null : Id.Equals(other.Id))
                && (TableId == null ? other.TableId == null : TableId.Equals(other.TableId))
                && (IdServer == null ? other.IdServer == null : IdServer.Equals(other.IdServer))
                && PaymentType.Equals(other.PaymentType)
                && PayStatus.Equals(other.PayStatus)
                && Status.Equals(other.Status)
                && (Customer == other.Customer || Customer != null && Customer.Equals(other.Customer))
                && ((BindlAddress == null && other.BindlAddress == null) || (BindlAddress == other.BindlAddress) || (BindlAddress != null && BindlAddress.Equals(other.BindlAddress)))
                && (Items == other.Items || Items != null && Items.SequenceEqual(other.Items))
                && ((Payments == null && other.Payments == null) || (Payments == other.Payments || Payments != null && Payments.SequenceEqual(other.Payments)))
                && ((ExternalData == null && other.ExternalData == null) || (ExternalData == other.ExternalData || ExternalData != null && ExternalData.SequenceEqual(other.ExternalData)))
                && DiscountSum.Equals(other.DiscountSum)
                && BonusSum.Equals(other.BonusSum)
                && ResultSum.Equals(other.ResultSum)
            )
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
