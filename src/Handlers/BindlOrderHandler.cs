/*
 * Keeps the till's orders and the Bindl service's order list in step. The static cache
 * BindlOrdersFromApi holds the service's orders. It is filled when the type is first used and
 * replaced by UpdateListOrders. Most paths look an order up there, send changes through
 * PluginInstance.ApiClient.SendUpdateByOrder, store the reply in BindlDbOrders and swap it into
 * the cache. CreateNewOrders turns new service entries into till orders, CheckCurrentOrders queues
 * orders whose items disagree, and CheckUpdatesOrders drains that queue. Card discounts are
 * computed before the bill and re-applied on change, and the OrderProcessing flag with
 * ProcessIsFree makes the discount and send paths wait for the timer refresh and for each other.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using PluginInstance.DB;
using PluginInstance.DTOs;
using PluginInstance.Enums;
using PluginInstance.Extensions;
using PluginInstance.Helpers;
using PluginInstance.Observers;
using PluginInstance.Timers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PluginInstance.Handlers
{
    public class BindlOrderHandler
    {
        /// <summary>
        /// Cache of the service's orders, shared by every method here. Entries bound to a till
        /// order carry that order's GUID as Id; new entries carry a null or non-GUID Id. Lookups go
        /// by Id, by IdServer or by parsed GUID, and UpdateListOrders swaps in a new list object
        /// rather than editing this one.
        /// </summary>
        public static List<BindlOrder> BindlOrdersFromApi = new List<BindlOrder>(PluginInstance.ApiClient.GetBindlOrders());
        public static List<Guid> WaitingSendUpdateOrders = new List<Guid>();
        public static List<BindlOrder> WaitingCreateOrders = new List<BindlOrder>();
        /// <summary>
        /// Busy marker set by the discount and send paths while they work and read by ProcessIsFree
        /// and _possibleReasonText; only this class can set it.
        /// </summary>
        public static bool OrderProcessing { get; private set; } = false;
        /// <summary>
        /// Picks the reason shown in error popups from the two busy flags at the moment it is read.
        /// The four cases are: both flags set, only the timer refresh set, neither set (the wait
        /// ran out but the work has finished since), or only an order being processed.
        /// </summary>
        private static string _possibleReasonText => BindlTimer.UpdateBindlOrdersProcessing && BindlOrderHandler.OrderProcessing
                    ? "Возможные причины: проблема при обработке одного из текущих заказов, либо проблема, при получении актульных заказов от Bindl."
                    : BindlTimer.UpdateBindlOrdersProcessing
                    ? "Причина: Долгое получение заказов из Bindl или их обработка после получения"
                    : !BindlOrderHandler.OrderProcessing
                    ? "Причина: Истек срок ожидания процесса."
                    : "Причина: Долгая обработка одного из существующих заказов";

        /// <summary>
        /// Blocks the calling thread while the timer refresh or an order is in progress. It returns
        /// true at once when both flags are clear. Otherwise it sleeps 500 ms per pass and returns
        /// false once count has reached 11, that is after 11 sleeps or about 5.5 s. A true result
        /// does not set OrderProcessing; callers set it right after.
        /// </summary>
        public static bool ProcessIsFree
        {
            get
            {
                var count = 0;
                while (BindlTimer.UpdateBindlOrdersProcessing || OrderProcessing )
                {
                    if (count > 10)
                        return false;

                    count++;

                    Thread.Sleep(500);
                }

                return true;
            }
        }
        /// <summary>
        /// Runs before the payment screen opens and cancels the navigation by throwing
        /// OperationCanceledException. An order with a card number in its external data but no bill
        /// time is stopped with a popup, so the discount worked out at bill printing is in place
        /// before payment; other orders pass.
        /// </summary>
        public static void CheckBillOrder((IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext paymentScreenContext) tuple)
        {
            try
            {
                // The change time is recorded first; removing before adding keeps the Add from
                // meeting an entry already stored under this id.
                OrderObserver.LastChanges.Remove(tuple.order.Id);
                OrderObserver.LastChanges.Add(tuple.order.Id, DateTime.Now);

                if (!tuple.order.BillTime.HasValue && !string.IsNullOrEmpty(tuple.order.TryGetOrderExternalDataByKey("Bindl card_number")))
                {
                    tuple.viewManager.ShowOkPopup("Bindl Plugin", "Необходимо распечатать пречек перед переходом на экран оплаты. Так плагин сможет рассчитать необходимую скидку для заказа.");
                    throw new OperationCanceledException();
                }
            }
            catch (OperationCanceledException)
            {
                // The cancel from the check above is thrown again as a fresh exception, so it
                // leaves this method the same way as the failure case below.
                throw new OperationCanceledException();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and also cancels the navigation, so an error here
                // keeps the cashier off the payment screen.
                PluginContext.Log.Error($"Got error in CheckBillOrder. {tuple.order.Number} ({tuple.order.Id}). Exception:\n{ex}");
                throw new OperationCanceledException();
            }
        }
        /// <summary>
        /// Applies the card discount before the bill is printed. Orders whose external data marks
        /// them as Bindl orders are handed to DiscountHelper. Other orders are priced by the
        /// service from the card and their items. The isRounding flag is passed on only by the
        /// currency-settings retry, which rounds the discount to whole units once.
        /// </summary>
        public static void AddDiscountBeforeBillOrder(IOrder order, IOperationService os, BindlCardInfo cardInfo, string cardNumber, bool isRounding = false, bool isRetry = false)
        {
            try
            {
                BindlOrder currentBindlOrder = null;
                string orderString = order.TryGetOrderExternalDataByKey("Bindl card_number");
                var orderExternalData = OrderExternalData.JsonDeserializer(orderString);
                // Orders flagged as Bindl orders take the helper path and return here without
                // waiting on ProcessIsFree or setting OrderProcessing. An update is sent only when
                // the helper reports a change, using the order reloaded after it.
                if (orderExternalData != null && orderExternalData.IsBindlOrder)
                {
                    if (DiscountHelper.TryUpdateDiscount(order, os, out currentBindlOrder))
                    {
                        order = os.GetOrderById(order.Id);
                        SendUpdateByOrder(order, new BindlOrder(order, currentBindlOrder));
                    }
                    return;
                }


                // Card guests on ordinary till orders go through the busy check. After about 5.5 s
                // of waiting the cashier gets an error and no discount is applied.
                if (!ProcessIsFree)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось проверить и добавить скидку в заказ {order.Number} с гостем Bindl.\n" + _possibleReasonText, "Bindl Plugin");
                    return;
                }

                OrderProcessing = true;

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Start AddDiscountToBillOrder");

                var session = os.CreateEditSession();
                // The flexible discount type from settings is the one removed and re-added below;
                // discounts of other types on the order are not touched.
                var discount = os.GetDiscountTypeById(PluginSettingsHelper.FlexibleDiscountId);

                //Если есть скидка, то позже её переустановим. 
                //Это сделать своевременно, не удасться, т.к. перед этим действием будет перерасчёт скидки Айкой и сумма скидки изменится
                var orderDiscount = order.Discounts.FirstOrDefault(x => x.DiscountType.Id == discount.Id);
                //Если уже есть скидка, нужно её удалить и заново добавить
                if (orderDiscount != null)
                {
                    session.DeleteDiscount(orderDiscount, order);
                }

                // The order is read again so the item list and FullSum below come from its current
                // state.
                order = os.GetOrderById(order.Id);

                // Only product items that are not deleted are sent for pricing, each with its
                // product id as text, its name, amount and cost; the request's Sum is the order's
                // FullSum.
                var items = order.Items
                    .OfType<IOrderProductItem>().Where(i => i.Deleted == false)
                    .Select(x => new Product()
                    {
                        Id = x.Product.Id.ToString(),
                        Title = x.Product.Name,
                        Count = x.Amount,
                        Cost = x.Cost
                    }).ToList();

                var paymentDiscount = new PaymentDiscount()
                {
                    CardNumber = cardNumber,
                    Sum = order.FullSum,
                    Products = items
                };
                // Only DISCOUNT and BONUS_DISCOUNT cards are priced. Any other type releases the
                // flag and returns, and the deletion queued in the session is never submitted on
                // this path.
                if (cardInfo.Type != "DISCOUNT" && cardInfo.Type != "BONUS_DISCOUNT")
                {
                    OrderProcessing = false;
                    return;
                }

                // The service is asked for the payment by this card, with the card type as the
                // pricing mode. The reply gives TotalSum, DiscountSum and the bonuses to spend.
                var paymentResponse = cardInfo.Type == "DISCOUNT" ?
                    PluginInstance.ApiClient.GetPaymentByCard(paymentDiscount, "DISCOUNT") :
                    PluginInstance.ApiClient.GetPaymentByCard(paymentDiscount, "BONUS_DISCOUNT");

                PluginContext.Log.Info($"Get result sum from Bindl. Total sum: {paymentResponse.TotalSum}. Discount is: {Math.Abs(paymentResponse.DiscountSum)}, Бонусы для списания: {paymentResponse.BonusesToSpent}");

                //Применяем скидку только в случае, если она изменилась
                if (order.ResultSum != paymentResponse.TotalSum && paymentResponse.DiscountSum != 0)
                {
                    // Reached only when the till total differs from the service total and the
                    // discount is nonzero. Otherwise the session is not submitted and the order
                    // keeps the discount it had.
                    PluginContext.Log.Info("There is no discount now. Try to apply it");
                    OrderObserver.LastChanges.Remove(order.Id);
                    OrderObserver.LastChanges.Add(order.Id, DateTime.Now);

                    // The discount is added as a fixed sum of the absolute DiscountSum, so the
                    // service may return either sign. For example, ResultSum 1000 against TotalSum
                    // 900 with DiscountSum -100 adds 100; with isRounding set, 100.50 becomes 100,
                    // because decimal.Round sends a midpoint to the even unit. The deletion queued
                    // above goes through in the same SubmitChanges.
                    session.AddFlexibleSumDiscount(isRounding ? decimal.Round(Math.Abs(paymentResponse.DiscountSum)) : Math.Abs(paymentResponse.DiscountSum), discount, order);

                    os.SubmitChanges(session, PluginInstance.Credentials);

                    order = os.GetOrderById(order.Id);

                    PluginContext.Log.Info($"Sum was changed to {order.ResultSum}");

                    // The message shows the card's loyalty percent, not the sum just applied.
                    os.AddNotificationMessage($"На заказ {order.Number} назначена скидка в размере {cardInfo.Loyalty.DiscountPercent}%", "Bindl Plugin", TimeSpan.FromSeconds(15));


                    // Orders the service already lists get the new totals pushed at once. A
                    // non-null reply is stored in BindlDbOrders and replaces the cache entry with
                    // the same Id; a null reply leaves both unchanged.
                    if (BindlOrdersFromApi?.FirstOrDefault(i => i.Id == order.Id.ToString()) != null)
                    {
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        currentBindlOrder = new BindlOrder(order);
                        currentBindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(currentBindlOrder);
                        if (currentBindlOrder != null)
                        {
                            BindlDbOrders.AddOrUpdate(currentBindlOrder);
                            BindlOrdersFromApi.RemoveAll(i => i.Id == currentBindlOrder.Id);
                            BindlOrdersFromApi.Add(currentBindlOrder);
                        }
                    }
                }

                OrderProcessing = false;
            }
            catch (ArgumentOutOfRangeException ex) when (!isRounding && ex.Message.Contains("doesn't fit for the currency settings"))
            {
                // The currency check rejected a sum with too many decimal places. The flag is
                // released so the recursive call can pass ProcessIsFree, and the call is repeated
                // with isRounding set. Because the filter needs isRounding false, a second
                // currency failure falls to the general handler. isRetry is not passed on, so the
                // rounded call can still retry once on a lock conflict.
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Error("Error added discount.", ex);

                OrderProcessing = false;
                AddDiscountBeforeBillOrder(order, os, cardInfo, cardNumber, true);
            }
            catch (EntityAlreadyInUseException) when (!isRetry)
            {
                // The flag is released before the retry, or the recursive call would find the
                // process busy. The retry runs once after 1 s; a second failure is handled below.
                OrderProcessing = false;
                PluginContext.Log.Error($"{nameof(EntityAlreadyInUseException)}. Error added discount to order {order.Number} ({order.Id}).. Try again...");
                System.Threading.Thread.Sleep(1000);
                AddDiscountBeforeBillOrder(order, os, cardInfo, cardNumber, isRounding, true);
            }
            catch (EntityModifiedException) when (!isRetry)
            {
                // Same single retry as for EntityAlreadyInUseException, for an order changed by
                // another edit since it was read.
                OrderProcessing = false;
                PluginContext.Log.Error($"{nameof(EntityModifiedException)}. Error added discount to order {order.Number} ({order.Id}).. Try again...");
                System.Threading.Thread.Sleep(1000);
                AddDiscountBeforeBillOrder(order, os, cardInfo, cardNumber, isRounding, true);
            }
            catch (Exception ex)
            {
                // Every other failure, including a retry that fails again, ends here: the flag is
                // released, the error is logged and the cashier sees it with the reason text.
                OrderProcessing = false;
                PluginContext.Log.Error($"Error added discount to order {order.Number} ({order.Id}).", ex);
                PluginContext.Operations.AddErrorMessage($"Не удалось проверить и добавить скидку в заказ {order.Number} с гостем Bindl.\n" + _possibleReasonText, "Bindl Plugin");
            }

        }
        /// <summary>
        /// Изменить сумму скидки при изменении состава заказа
        /// </summary>
        private static void UpdateDiscount(IOrder order, IOperationService os, bool isRounding = false)
        {
            try
            {
                // Only orders that are in the service cache, carry card data that deserializes and
                // already hold the configured flexible discount are recalculated. Any other order
                // returns with no change.
                var bindlOrder = BindlOrdersFromApi.FirstOrDefault(bindl => bindl.Id == order.Id.ToString());
                if (bindlOrder == null)
                    return;

                string orderString = order.TryGetOrderExternalDataByKey("Bindl card_number");
                if (string.IsNullOrEmpty(orderString))
                    return;

                var orderDTO = OrderExternalData.JsonDeserializer(orderString);
                if (orderDTO == null)
                    return;

                var discount = order.AppliedDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId);

                if (discount == null)
                    return;

                var discItem = discount.DiscountSumByOrderItemId.FirstOrDefault(x => x.Value > 0);

                //Скидка выступает в виде процента, поэтому, получим его с ошибкой округления
                var currentDiscPercent = discItem.Value * 100 /
                    (order.Items.OfType<IOrderProductItem>().Where(i => i.Deleted == false && i.Id == discItem.Key).FirstOrDefault().ResultSum + discItem.Value);

                currentDiscPercent = Math.Round(currentDiscPercent, 0);

                //Такая скидка не была добавлена ранее. Мы не добавляем её при первой печати предчека, только после выбора оплат,
                //но время от времени скидка применялась при вызове более ранней печати
                if (orderDTO == null || orderDTO.DiscountPercent == 0)
                    return;

                OrderObserver.LastChanges.Remove(order.Id);
                OrderObserver.LastChanges.Add(order.Id, DateTime.Now);

                var session = os.CreateEditSession();

                // The old flexible discount is deleted and the new sum is added in one session, so
                // both reach the order in the same SubmitChanges.
                session.DeleteDiscount(discount.Discount, os.GetOrderById(order.Id));

                order = os.GetOrderById(order.Id);

                // The stored percent is used, not the rebuilt one. For example, 15 % of 1234.56 is
                // 185.184, which becomes 185.18, or 185 when isRounding is set. decimal.Round
                // rounds midpoints to the even digit.
                var discSum = isRounding
                    ? decimal.Round(orderDTO.DiscountPercent / 100 * order.FullSum)
                    : decimal.Round(orderDTO.DiscountPercent / 100 * order.FullSum, 2);

                session.AddFlexibleSumDiscount(discSum, discount.Discount.DiscountType, os.GetOrderById(order.Id));
                os.SubmitChanges(session, PluginInstance.Credentials);

                // The sum the till actually applied is read back and stored on the cached entry,
                // which is then passed to SendUpdateByOrder with the reloaded order.
                decimal flexibleDiscountFullSum = os.GetOrderById(order.Id).AppliedDiscounts
                    .FirstOrDefault(d => d.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId).DiscountSum;
                bindlOrder.DiscountSum = flexibleDiscountFullSum;
                SendUpdateByOrder(os.GetOrderById(order.Id), bindlOrder);
            }
            catch (ArgumentOutOfRangeException ex) when (ex.Message.Contains("doesn't fit for the currency settings"))
            {
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Error("Error update discount.", ex);

                // When the recomputed sum does not fit the currency settings, the work goes to
                // DiscountHelper with true as its last argument, and the entry it gives out is
                // sent as the update. Other exceptions are not caught here and reach the caller.
                DiscountHelper.TryUpdateDiscount(order, os, out BindlOrder dtoBindlOrder, true);
                SendUpdateByOrder(os.GetOrderById(order.Id), dtoBindlOrder);
            }
        }
        public static void SendOldOrders()
        {
            try
            {


                // Waits for the busy flags like the other send paths and tells the cashier the
                // reason when the wait runs out.
                if (!ProcessIsFree)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось проверить и отправить информацию по заказам в Bindl.\n" + _possibleReasonText, "Bindl Plugin");
                    return;
                }

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Start SendOldOrders");
                OrderProcessing = true;

                var ordersForSend = new List<BindlOrder>();
                // The stored orders are walked once; entries whose Id does not parse as a GUID
                // stay in the store untouched. A null result from the store counts as an empty
                // list.
                List<BindlOrder> bindlDbOrders = BindlDbOrders.GetAll() ?? new List<BindlOrder>();
                foreach (var bindlOrderFromDb in bindlDbOrders)
                {
                    if (Guid.TryParse(bindlOrderFromDb?.Id, out Guid id))
                    {
                        // The branches are tried in order. An entry the service no longer lists is
                        // dropped from the store. An entry whose till order is gone is sent as
                        // canceled and unpaid. A courier delivery past New and Bill is sent as
                        // canceled if deleted, otherwise as finished and paid after delivery. Any
                        // other delivery order that is closed or deleted follows the same rule.
                        // Orders that match none of these stay stored as they are.
                        var order = PluginContext.Operations.TryGetOrderById(id);
                        //Если не нашли заказ, значит, его нет среди открытых заказов. Проверяем БД в поиске такого заказа.
                        //Если есть в БД, то осуществляем его пересоздание. Иначе удаляем данные о нём при следующем сохранении данных об открытых заказах
                        if (BindlOrdersFromApi?.FirstOrDefault(bindlOrder => bindlOrder?.Id == bindlOrderFromDb.Id) == null)
                        {
                            BindlDbOrders.Remove(bindlOrderFromDb);
                        }
                        else if (order == null)
                        {
                            ordersForSend.Add(new BindlOrder(bindlOrderFromDb)
                            {
                                Status = BindlOrderStatus.Canceled.DisplayName(),
                                PaymentType = BindlPaymentType.NoPay.DisplayName(),
                                PayStatus = BindlPaymentStatus.NotPaid.DisplayName()
                            });
                        }
                        else if (order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier
                            && order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                        {
                            ordersForSend.Add(new BindlOrder(bindlOrderFromDb)
                            {
                                Status = order.Status == OrderStatus.Deleted ? BindlOrderStatus.Canceled.DisplayName() : BindlOrderStatus.Finished.DisplayName(),
                                PaymentType = order.Status == OrderStatus.Deleted ? BindlPaymentType.NoPay.DisplayName() : BindlPaymentType.AfterPay.DisplayName(),
                                PayStatus = order.Status == OrderStatus.Deleted ? BindlPaymentStatus.NotPaid.DisplayName() : BindlPaymentStatus.PaidByClient.DisplayName(),
                            });
                        }
                        else if (order is IDeliveryOrder deliveryOrder &&
                            (deliveryOrder == null || deliveryOrder.DeliveryStatus == DeliveryStatus.Deleted || deliveryOrder.DeliveryStatus == DeliveryStatus.Closed))
                        {

                            // Unlike the courier branch, a closed delivery keeps the payment type
                            // already stored, falling back to after-pay when none is stored.
                            ordersForSend.Add(new BindlOrder(bindlOrderFromDb)
                            {
                                Status = deliveryOrder.DeliveryStatus == DeliveryStatus.Deleted ? BindlOrderStatus.Canceled.DisplayName() : BindlOrderStatus.Finished.DisplayName(),
                                PaymentType = deliveryOrder.DeliveryStatus == DeliveryStatus.Deleted ? BindlPaymentType.NoPay.DisplayName() : bindlOrderFromDb.PaymentType ?? BindlPaymentType.AfterPay.DisplayName(),
                                PayStatus = deliveryOrder.DeliveryStatus == DeliveryStatus.Deleted ? BindlPaymentStatus.NotPaid.DisplayName() : BindlPaymentStatus.PaidByClient.DisplayName(),
                            });
                        }
                    }
                }

                if (ordersForSend != null && ordersForSend.Count > 0)
                {
                    // Each collected order is sent and then removed from the store, whatever the
                    // service replies.
                    foreach (var orderForSend in ordersForSend)
                    {
                        PluginInstance.ApiClient.SendUpdateByOrder(orderForSend);
                        BindlDbOrders.Remove(orderForSend);
                    }
                }

                OrderProcessing = false;

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Stop SendOldOrders");
            }
            catch (Exception ex)
            {
                OrderProcessing = false;

                PluginContext.Log.Error("Error send old orders.", ex);
            }
        }
        /// <summary>
        /// Sends the till state of one order to the service unless the cached entry already equals
        /// the bindlOrder passed in. The cached entry is found by Id or by IdServer. A non-null
        /// reply is stored in BindlDbOrders and replaces that entry; a null reply stores nothing.
        /// </summary>
        public static void SendUpdateByOrder(IOrder order, BindlOrder bindlOrder)
        {
            try
            {

                if (!ProcessIsFree)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось отправить обновления по заказу {order.Number} в Bindl.\n" + _possibleReasonText, "Bindl Plugin");
                    return;
                }

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Start SendUpdateByOrder");

                OrderProcessing = true;

                var currentBindlOrder = BindlOrdersFromApi?.FirstOrDefault(o => o?.Id == bindlOrder?.Id || o.IdServer == bindlOrder?.IdServer);

                if (currentBindlOrder != null && currentBindlOrder.Equals(bindlOrder))
                {
                    OrderProcessing = false;
                    return;
                }

                if (PluginSettingsHelper.FullLog)
                {
                    string currentBindl = currentBindlOrder == null ? "Order not found" : JsonConvert.SerializeObject(currentBindlOrder);
                    string newBindl = JsonConvert.SerializeObject(bindlOrder);
                    PluginContext.Log.Info($"\nCurrent bindlOrder:{currentBindl}" +
                        $"\nBindlOrder:{newBindl}" +
                        $"\nResult:{currentBindlOrder != null && currentBindlOrder.Equals(bindlOrder)}");
                }

                // The entry sent combines the till order with the passed entry; the equality check
                // above compared the passed entry as given, not this combined one.
                BindlOrder newBindlOrder = new BindlOrder(order, bindlOrder);

                newBindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(newBindlOrder);
                if (newBindlOrder != null)
                {

                    BindlDbOrders.AddOrUpdate(newBindlOrder);
                    // When no cached entry was found, Remove gets null and removes nothing, so the
                    // reply is simply added.
                    BindlOrdersFromApi.Remove(currentBindlOrder);
                    BindlOrdersFromApi.Add(newBindlOrder);
                }
                OrderProcessing = false;

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Stop SendUpdateByOrder");
            }
            catch (Exception ex)
            {
                OrderProcessing = false;

                PluginContext.Log.Error($"Error send update for order {order.Number} (id: {order.Id}).", ex);
            }
        }
        /// <summary>
        /// Polls the service for entries not yet bound to a till order and creates a till order for
        /// each. It then writes every cached entry bound to a till GUID into BindlDbOrders if
        /// missing. It neither waits on ProcessIsFree nor sets OrderProcessing.
        /// </summary>
        public static void CreateNewOrders()
        {
            try
            {
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Start CreateNewOrders");

                // A fresh list is fetched here and kept apart from the cache; an entry counts as
                // new when its Id is null or not a GUID.
                var fromBindlOrders = new List<BindlOrder>(PluginInstance.ApiClient.GetBindlOrders()
                    .Where(i => i.Id == null
                                || !Guid.TryParse(i.Id, out _))
                                .ToList());
                // Till orders in New or Bill status that carry card data but have no cache entry
                // bound to their id; the full log reports how many there are.
                var iikoOrdersWithBindlGuest = new List<IOrder>(PluginContext.Operations.GetOrders().Where(o =>
                {
                    var tryGetExtData = o.TryGetOrderExternalDataByKey("Bindl card_number");
                    if (string.IsNullOrEmpty(tryGetExtData))
                        return false;

                    if (o.Status == OrderStatus.Bill || o.Status == OrderStatus.New)
                        return BindlOrdersFromApi.FirstOrDefault(bindlO => Guid.TryParse(bindlO?.Id, out Guid bindlOrderId)
                         && bindlOrderId == o.Id) == null;

                    return false;
                }).ToList());

                if (PluginSettingsHelper.FullLog)
                {
                    PluginContext.Log.Info($"New bindl orders count: {fromBindlOrders.Count}");
                }

                // Each new entry is created on its own, and a missing ExternalData list is
                // replaced by an empty one first. CreateOrder logs and swallows its own failures,
                // so one bad entry does not stop the others.
                foreach (var bindlOrder in fromBindlOrders)
                {
                    if (bindlOrder.ExternalData == null)
                    {
                        bindlOrder.ExternalData = new List<ExternalData>();
                    }

                    CreateOrder(bindlOrder);

                }



                if (PluginSettingsHelper.FullLog)
                {
                    PluginContext.Log.Info($"New iiko orders count with Bindl guest: {iikoOrdersWithBindlGuest?.Count}");
                }

                // Entries held in the cache with a till GUID but absent from the store are written
                // to it, which is where SendOldOrders later looks for them.
                foreach (var order in BindlOrdersFromApi.Where(i => i.Id != null
                && Guid.TryParse(i.Id, out _) && !BindlDbOrders.Contains(i)))
                {
                    BindlDbOrders.AddOrUpdate(order);
                }
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Stop CreateNewOrders");
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort ends the poll without logging.
                return;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error create new orders.", ex);
            }
        }
        /// <summary>
        /// Builds a till order for one service entry and returns it, or returns null after logging
        /// any failure.
        /// </summary>
        public static IOrder CreateOrder(BindlOrder bindlOrder)
        {
            try
            {
                var session = PluginContext.Operations.CreateEditSession();

                var operativeProducts = PluginContext.Operations.GetActiveProducts();
                var iikoProducts = new List<Resto.Front.Api.Data.Assortment.IProduct>();
                var missProductsIds = new List<Guid>();

                // Only items whose ProductId parses as a GUID are looked up; the others are
                // skipped. Each looked-up id must be among the active products: one missing id
                // fails the whole order, and so does a list with nothing left.
                foreach (var product in (bindlOrder.Items ?? new List<Item>()).Where(p => Guid.TryParse(p.ProductId, out _)))
                {
                    if (!Guid.TryParse(product.ProductId, out Guid productId))
                    {

                        throw new Exception($"Unknow type product (failed parse to GUID) in Bindl order with id {bindlOrder.IdServer}. Info about product:\n{JsonConvert.SerializeObject(product, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented })}");
                    }
                    var iProduct = operativeProducts.FirstOrDefault(p => p.Id == productId);
                    if (iProduct == null)
                    {
                        missProductsIds.Add(productId);
                        continue;
                    }
                    else
                        iikoProducts.Add(iProduct);
                }

                if (missProductsIds.Count > 0)
                {
                    throw new Exception($"{missProductsIds.Count} products not found for Bindl order with id {bindlOrder.IdServer}. Order not created.");
                }

                if (iikoProducts.Count == 0)
                {
                    throw new Exception($"Products for Bindl order with id {bindlOrder.IdServer} not found. Order not created.");
                }

                // An entry with a non-empty address becomes a delivery order; anything else
                // becomes a common order.
                bool isDelivery = bindlOrder.BindlAddress != null && !string.IsNullOrEmpty(bindlOrder.BindlAddress.Address);

                // ?? binds tighter than ?:, so each branch has its own throw: a null from the
                // delivery helper raises the delivery message and a null from the common helper
                // raises the common one. Both helpers take the product list and the entry by ref,
                // so they can replace them.
                var iikoOrder = isDelivery ? OrderHelper.CreateDeliveryOrder(session, ref iikoProducts, ref bindlOrder)
               ?? throw new Exception("Failed create delivery order.") : OrderHelper.CreateCommonOrder(session, ref iikoProducts, ref bindlOrder)
               ?? throw new Exception("Failed create common order.");


                BindlOrder newBindlOrder = new BindlOrder(iikoOrder, bindlOrder);

                PluginContext.Log.Info($"{(isDelivery ? "Delivery" : "Common")} order {iikoOrder.Number} (id: {iikoOrder.Id}) created.");


                // A created till order that the service does not accept is logged as an error and
                // queued as a waiting update, so the next poll binds it instead of creating another.
                var sentBindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(newBindlOrder);
                if (sentBindlOrder == null)
                {
                    BindlDbOrders.AddOrUpdateWaitingUpdateOrder(newBindlOrder);
                    throw new Exception("Error sending order to Bindl.");
                }


                // Any cached entry with the same IdServer is replaced by the service's reply,
                // which now carries the till binding.
                BindlOrdersFromApi.RemoveAll(o => o.IdServer == sentBindlOrder.IdServer);
                BindlOrdersFromApi.Add(sentBindlOrder);

                return iikoOrder;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error create order.", ex);
                return null;
            }
        }
        /// <summary>
        /// Works through the waiting updates in BindlDbOrders and applies each one to its till
        /// order, then pushes the result to the service and the cache. The whole loop sits in one
        /// try, so an exception stops the remaining entries, and they stay queued for the next
        /// call.
        /// </summary>
        public static void CheckUpdatesOrders()
        {
            try
            {
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Start CheckUpdatesOrders.");

                // One edit session is created up front and handed to MarkAsCanceled for each
                // canceled entry in this pass.
                var session = PluginContext.Operations.CreateEditSession();

                // Iterating a copy lets the loop remove entries from the store while it runs.
                var waitingUpdateOrders = new List<BindlOrder>(BindlDbOrders.GetWaitingUpdateOrders());

                if (waitingUpdateOrders.Count == 0)
                {
                    if (PluginSettingsHelper.FullLog)
                        PluginContext.Log.Info("Stop CheckUpdatesOrders.");
                    return;
                }

                foreach (var bindlOrder in waitingUpdateOrders)
                {
                    // An entry already equal to the cached one has nothing left to apply and is
                    // dropped. So is one whose Id is not a GUID, because it cannot be matched to a
                    // till order.
                    var currentBindlOrder = BindlOrdersFromApi.FirstOrDefault(o => o.IdServer == bindlOrder.IdServer);
                    if (currentBindlOrder?.Equals(bindlOrder) == true)
                    {
                        BindlDbOrders.RemoveWaitingUpdateOrder(bindlOrder);
                        continue;
                    }

                    if (!Guid.TryParse(bindlOrder?.Id, out Guid orderId))
                    {
                        BindlDbOrders.RemoveWaitingUpdateOrder(bindlOrder);
                        continue;
                    }

                    var newBindlOrder = new BindlOrder(bindlOrder);

                    OrderObserver.LastChanges.Remove(orderId);
                    OrderObserver.LastChanges.Add(orderId, DateTime.Now);

                    var order = PluginContext.Operations.TryGetOrderById(Guid.Parse(newBindlOrder.Id));

                    if (order == null)
                    {
                        // A till order that no longer exists is reported as canceled, with a
                        // NotFoundOrder note holding both ids. If the service returns null the
                        // local copy is kept, but the entry leaves the cache and the queue either
                        // way.
                        newBindlOrder.Status = BindlOrderStatus.Canceled.DisplayName();
                        newBindlOrder.ExternalData.Add(new ExternalData("NotFoundOrder", $"idServer:{bindlOrder.IdServer}\niikoOrderId:{bindlOrder.Id}"));
                        newBindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(newBindlOrder) ?? newBindlOrder;
                        BindlOrdersFromApi.RemoveAll(i => i.Id == bindlOrder.Id);
                        BindlDbOrders.RemoveWaitingUpdateOrder(bindlOrder);
                        continue;
                    }
                    else
                    {
                        // Items are synced only while the till order is still New and the service
                        // still reports Created; the three ProductHelper steps run on the entry in
                        // this order.
                        if (order.Status == OrderStatus.New && bindlOrder.Status == BindlOrderStatus.Created.DisplayName())
                        {
                            ProductHelper.AddNewItems(ref newBindlOrder);
                            ProductHelper.RemoveOldItems(ref newBindlOrder);
                            ProductHelper.UpdateActualItems(newBindlOrder);
                        }
                        // A Canceled entry goes to MarkAsCanceled, which removes it from the cache
                        // and the queue itself, so the send below is skipped.
                        if (bindlOrder.Status == BindlOrderStatus.Canceled.DisplayName())
                        {
                            MarkAsCanceled(order, session, bindlOrder);
                            continue;
                        }
                    }

                    // Discount and payment are added for New till orders and the result is sent. A
                    // null reply falls back to the local entry, which still replaces the cache
                    // entry with the same Id.
                    AddPaymentToOrder(ref newBindlOrder);
                    newBindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(newBindlOrder) ?? newBindlOrder;
                    BindlOrdersFromApi.RemoveAll(i => i.Id == newBindlOrder.Id);
                    BindlOrdersFromApi.Add(newBindlOrder);
                    BindlDbOrders.RemoveWaitingUpdateOrder(bindlOrder);
                    PluginContext.Operations.AddWarningMessage($"Заказ {order.Number} был обновлен.", "Bindl Plugin");
                }

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info("Stop CheckUpdatesOrders.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error send update order.", ex);
            }
        }
        /// <summary>
        /// Marks a till order as canceled by the service. A printed bill is cancelled first, then
        /// the first guest is renamed with a cancel note and the change is submitted. After that
        /// the entry leaves the cache and the waiting queue.
        /// </summary>
        private static void MarkAsCanceled(IOrder order, IEditSession editSession, BindlOrder bindlOrder, bool isRetry = false)
        {
            try
            {
                // The order is reloaded before and after CancelBill so the rename works on its
                // current revision.
                order = PluginContext.Operations.GetOrderById(order.Id);

                if (order.BillTime != null)
                    PluginContext.Operations.CancelBill(order, PluginInstance.Credentials);

                order = PluginContext.Operations.GetOrderById(order.Id);

                if (editSession == null) editSession = PluginContext.Operations.CreateEditSession();
                editSession.RenameOrderGuest(order.Guests.First().Id, order.Guests.First().Name + "(ЗАКАЗ ОТМЕНЕН)", order);

                PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);

                BindlOrdersFromApi.RemoveAll(i => i.Id == bindlOrder.Id);
                BindlDbOrders.RemoveWaitingUpdateOrder(bindlOrder);

                PluginContext.Log.Warn($"Order {order.Number} ({order.Number}) with id server {bindlOrder.IdServer} was canceled on the Bindl!");
                PluginContext.Operations.AddWarningMessage($"ВНИМАНИЕ! Заказ {order.Number} был отменен на стороне Bindl!", "Bindl Plugin");
            }
            catch (EntityAlreadyInUseException) when (!isRetry)
            {
                PluginContext.Log.Error($"{nameof(EntityAlreadyInUseException)}. Error MarkAsCanceled order. Try again...");
                System.Threading.Thread.Sleep(1000);
                // On retry a new edit session is created, because the one passed in may hold stale
                // changes. The retry runs once; a second failure goes to the caller, and the queued
                // update stays for the next poll.
                MarkAsCanceled(order, null, bindlOrder, true);
            }
            catch (EntityModifiedException) when (!isRetry)
            {
                PluginContext.Log.Error($"{nameof(EntityModifiedException)}. Error MarkAsCanceled order. Try again...");
                System.Threading.Thread.Sleep(1000);
                MarkAsCanceled(order, null, bindlOrder, true);
            }
        }

        /// <summary>
        /// Adds the service's discount and payment to a till order that is still New. Entries
        /// without a GUID Id, or whose order is gone or past New, are left alone. The order is
        /// fetched again between the two steps so the payment step sees it after the discount step,
        /// and both helpers take the entry by ref, so the caller sends whatever entry they leave.
        /// </summary>
        public static void AddPaymentToOrder(ref BindlOrder bindlOrder)
        {
            if (!Guid.TryParse(bindlOrder.Id, out Guid orderId))
                return;
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null || order.Status != OrderStatus.New)
                return;
            DiscountHelper.TryAddDiscount(ref bindlOrder, order, null);
            PaymentHelper.TryAddPayment(ref bindlOrder, PluginContext.Operations.TryGetOrderById(orderId), null);
        }

        /// <summary>
        /// After a service print, an order that the cache lists as Created and that has items is
        /// sent as an update built from the till order; other orders are ignored.
        /// </summary>
        public static void CheckStatusAfterServicePrint((IOrder order, IOperationService os, IViewManager viewManager) tuple)
        {

            var currentBindlOrder = BindlOrdersFromApi?.FirstOrDefault(i => Guid.TryParse(i?.Id, out Guid iId) && iId == tuple.order.Id && i.Status == BindlOrderStatus.Created.DisplayName());
            if (currentBindlOrder == null || tuple.order.Items == null || tuple.order.Items.Count == 0)
                return;
            SendUpdateByOrder(tuple.order, new BindlOrder(tuple.order, currentBindlOrder));
        }

        /// <summary>
        /// Compares each open till order (New or Bill) bound to a cache entry against that entry's
        /// items and queues a waiting update when they disagree. It only queues; CheckUpdatesOrders
        /// applies the queue later.
        /// </summary>
        public static void CheckCurrentOrders()
        {
            var operationalOrders = PluginContext.Operations.GetOrders().Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill);

            foreach (var order in operationalOrders)
            {
                var otherBindlOrder = BindlOrdersFromApi?.FirstOrDefault(o => Guid.TryParse(o?.Id, out Guid checkOrderId) && checkOrderId == order.Id);

                if (otherBindlOrder == null)
                    continue;
                var iikoOrderProducts = order.Items.OfType<IOrderProductItem>().Where(i => i.Deleted == false).ToList();

                // All three checks must hold. Every service item id must be a non-empty GUID, the
                // service item count must equal the count of non-deleted product items, and every
                // such till item id must appear among the service item ids. For example, three
                // live till items against two service items fail the count check.
                bool isCorrectItemIds = otherBindlOrder.Items.All(i => Guid.TryParse(i?.Id, out Guid itemIdGuid) && itemIdGuid != Guid.Empty);
                bool isCorrectBindlOrder = otherBindlOrder.Items.Count == iikoOrderProducts.Count;
                bool isCorrectIikoOrder = iikoOrderProducts
                                            .All(i => otherBindlOrder.Items.FirstOrDefault(bindlI => Guid.TryParse(bindlI?.Id, out Guid bindlIId) && bindlIId == i.Id) != null);
                if (!isCorrectItemIds || !isCorrectBindlOrder || !isCorrectIikoOrder)
                {
                    BindlOrder updatingDTOOrder = new BindlOrder(order, otherBindlOrder);
                    // The update is queued only when the entry rebuilt from the till order differs
                    // from the cached one.
                    if (!updatingDTOOrder.Equals(otherBindlOrder))
                        BindlDbOrders.AddOrUpdateWaitingUpdateOrder(updatingDTOOrder);
                }
            }
        }
        internal static void UpdateListOrders()
        {
            // A new list object replaces the cache; code already iterating the old list keeps
            // working on the old one.
            BindlOrdersFromApi = new List<BindlOrder>(PluginInstance.ApiClient.GetBindlOrders());
        }
    }
}
