/*
 * Receives order-change events and, on the main cash desk only, forwards updates of loyalty orders
 * to the remote service, also reporting bonus use and closed orders that have no loyalty guest.
 * Updates for one order are sent at most once per five seconds, but deleted and closed states are
 * always sent. A closed order is then handled once in a row: after a five-second wait it builds
 * payment info from the order's card number, the loyalty payment and the live items, and sends it
 * by card type. The static LastChanges map and _processedClosedOrderId are shared by all
 * instances.
 */
namespace PluginInstance.Observers;

using DB;
using DTOs;
using Exceptions;
using Extensions;
using Handlers;
using Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class OrderObserver : IObserver<EntityChangedEventArgs<IOrder>>
{
    /// <summary>
    /// Holds only the last closed order handled, so close events alternating between two orders
    /// make each one run the closing path again.
    /// </summary>
    private static Guid _processedClosedOrderId = Guid.Empty;
    /// <summary>
    /// Maps order id to the local time of its last sent update; an entry is only ever replaced,
    /// never dropped, so the map grows by one per order updated.
    /// </summary>
    public static Dictionary<Guid, DateTime> LastChanges = new();

    public void OnNext(EntityChangedEventArgs<IOrder> value)
    {
        try
        {
            IOrder? order = PluginContext.Operations.TryGetOrderById(value.Entity.Id);
            // Events are dropped on every cash desk except the main one, and when the order can no
            // longer be found.
            if (!PluginInstance.isMainCashDesk || order is null)
            {
                return;
            }

            // В случае удаления или закрытия заказа принудительно отдаем актуальное состояние заказа
            bool needForceSend = order.Status == OrderStatus.Deleted || order.Status == OrderStatus.Closed;

            // Игнорируем некоторые изменения из-за перерегистрации и привязывает ко времени пришедших событий в этом обсервабле
            // Обсервабл получает не только УДАЛЕНИЕ, БИЛЛ и ОПЛАТУ, но и ЛОГ, ТОВАРЫ со СКИДКАМИ, итд
            // Это триггерит отправку обновления из-за чего происходят странные вещи
            // Отпрвляем по событиям только раз в пять секунд и всегда отправляем локальное удаление/закрытие заказа
            bool hasAlreadySend = LastChanges.Keys.Contains(value.Entity.Id)
                    && LastChanges.TryGetValue(value.Entity.Id, out DateTime lastChanges)
                    && lastChanges.AddSeconds(5) > DateTime.Now;

            // Example: an update sent at 12:00:00 makes a change at 12:00:03 skip sending unless
            // the order is deleted or closed, while a change at 12:00:06 is sent.
            if (!hasAlreadySend || needForceSend)
            {
                TrySendUpdateByOrder(value.Entity);

                // Remove before Add replaces the timestamp, because Add alone throws when the key
                // already exists.
                LastChanges.Remove(value.Entity.Id);
                LastChanges.Add(value.Entity.Id, DateTime.Now);
            }

            // This check does not depend on the throttle, so the closing path also runs for an
            // event whose update was skipped.
            if (order.Status != OrderStatus.Closed || _processedClosedOrderId == order.Id)
            {
                return;
            }

            // Set before the sleep, so further close events for the same order arriving during the
            // wait return at the check above.
            _processedClosedOrderId = order.Id;

            // Ждем пока IIKO не обработает данные заказа и не отдаст по API
            Thread.Sleep(5000);

            // Отправляем информацию о списании призов, если Bindl заказ
            PluginContext.Log.Info("Try get order info for Bindl system");
            // Null when the order carries no card number, so payment info is only sent for orders
            // with a loyalty card.
            PaymentInfo? paymentInfo = GetPaymentInfo(order);
            if (paymentInfo is not null)
            {
                SendPaymentInfo(paymentInfo);
            }

            // Каждые 5 минут может обновляться список заказов из БД Bindl
            // В случае закрытия заказа проверям, что он точно подгрузился и существует в локальном векторе.
            // Если в заказе нет карты гостя, либо заказа нет в текущем списке и он не отмечен как закрытый,
            // отправляем данные о заказе без клиента.
            if (value.Entity.TryGetOrderExternalDataByKey("Bindl card_number") == null ||
                (BindlOrderHandler.BindlOrdersFromApi.FirstOrDefault(i => i?.Id == value.Entity.Id.ToString()) == null &&
                !BindlDbOrders.ContainsClosedOrder(order.Id)))
            {
                // Taken when the order has no card data, or when it is missing from the list
                // loaded from the API and is not yet marked closed locally.
                SendOrderWithoutBindlGuest(value.Entity);
            }
        }
        catch (Exception e)
        {
            // Catches every failure, including the closing path, so one bad event does not stop
            // later events being handled.
            ExceptionHandler.Handle("OrderObserver", string.Format("{0}", e));
        }
    }

    private void TrySendUpdateByOrder(IOrder entity)
    {
        try
        {
            // Stored ids are strings; those that do not parse as a Guid never match.
            BindlOrder? bindlOrder = BindlDbOrders.GetAll()?.FirstOrDefault(i => Guid.TryParse(i.Id, out Guid tryOrderId)
                                                                                 && tryOrderId == entity.Id);

            OrderExternalData? orderExternalData = OrderExternalData.JsonDeserializer(entity.TryGetOrderExternalDataByKey("Bindl card_number"));

            // A fresh order object is only built for an order that has a card number but no server
            // id and no stored record.
            if ((!string.IsNullOrEmpty(orderExternalData?.CardNumber)
                && orderExternalData?.IdServer is null) && bindlOrder is null)
            {
                bindlOrder = new BindlOrder(entity);
            }

            if (bindlOrder is null)
            {
                return;
            }

            // The customer is rebuilt from the order whenever the name is empty or the phone is
            // blank.
            bindlOrder.Customer = bindlOrder?.Customer == null
                                            || string.IsNullOrEmpty(bindlOrder.Customer?.Name)
                                            || string.IsNullOrWhiteSpace(bindlOrder.Customer?.Phone)
                    ? new BindlCustomer(entity)
                    : bindlOrder.Customer;

            // If even the rebuilt customer lacks a name or phone, nothing is sent.
            if (bindlOrder.Customer == null
                || string.IsNullOrEmpty(bindlOrder.Customer.Name)
                || string.IsNullOrWhiteSpace(bindlOrder.Customer.Phone))
            {
                return;
            }

            // A closed order is sent once: the first closed update marks it in the store below,
            // and later closed updates return here.
            if (BindlDbOrders.ContainsClosedOrder(entity.Id)
            && entity.Status == OrderStatus.Closed)
            {
                return;
            }

            if (entity.Status == OrderStatus.Closed)
            {
                BindlDbOrders.AddOrUpdateClosedOrder(entity.Id);
            }

            BindlOrderHandler.SendUpdateByOrder(entity, new BindlOrder(entity, bindlOrder));
        }
        catch (NullReferenceException nullReferenceException)
        {
            // Only null-reference errors are caught here; other exceptions reach the handler in
            // OnNext.
            PluginContext.Log.Error("Error send update order.", nullReferenceException);
        }
    }

    private void SendOrderWithoutBindlGuest(IOrder order)
    {
        // Sent with a fixed placeholder customer, no address and the finished status.
        BindlOrder bindlOrder = new BindlOrder(order)
        {
            Customer = new BindlCustomer()
            {
                Id = null,
                Name = "Анонимный гость",
                Phone = "79876543210"
            },
            BindlAddress = null,
            Status = BindlOrderStatus.Finished.DisplayName()
        };

        // A null result from the client is treated as a failed send and only logged.
        bindlOrder = PluginInstance.ApiClient.SendUpdateByOrder(bindlOrder);
        if(bindlOrder != null)
        {
            PluginContext.Log.Info($"Order {order.Number} (without loyalty guest) sended to Bindl.");
        }
        else
        {
            PluginContext.Log.Error($"Error send order {order.Number} (without loyalty guest) to Bindl.");
        }
    }

    public PaymentInfo? GetPaymentInfo(IOrder order)
    {
        var orderExternalData = OrderExternalData.JsonDeserializer(order.TryGetOrderExternalDataByKey("Bindl card_number"));
        string? cardNumber = orderExternalData?.CardNumber;
        if (cardNumber is null)
        {
            return null;
        }

        // Bonuses used come from the first payment of the plugin's loyalty payment type, or zero
        // if the order has none.
        IPaymentItem? bonusesPayment = order.Payments.FirstOrDefault(x => x.Type.Id == PluginInstance.BindlLoyaltyPayment.Id);
        // Each product's Id here is the order item's id, and deleted items are left out.
        List<Product> products = order.Items.OfType<IOrderProductItem>()
                                      .Where(i => !i.Deleted).Select(x => new Product
                                      {
                                          Id = x.Id.ToString(),
                                          Title = x.Product.Name,
                                          Count = x.Amount,
                                          Cost = x.Cost
                                      })
                                      .ToList();

        PaymentInfo paymentInfo = new PaymentInfo
        {
            CardNumber = cardNumber,
            Sum = order.ResultSum,
            BonusesUsed = bonusesPayment != null ? bonusesPayment.Sum : decimal.Zero,
            Code = "",
            Products = products
        };

        PluginContext.Log.Info($"Make a payment info for order {order.Number}. Bonuses used: {paymentInfo.BonusesUsed}, Sum: {paymentInfo.Sum} ");
        return paymentInfo;
    }

    public void SendPaymentInfo(PaymentInfo paymentInfo)
    {
        // A null card info or any type other than the three below matches no case, so nothing is
        // sent.
        BindlCardInfo cardInfo = PluginInstance.ApiClient.GetCardInfoByCardNumber(paymentInfo.CardNumber);
        PluginContext.Log.Info("[OrderObserver] Try to send order info to Bindl");

        switch (cardInfo?.Type)
        {
            case "BONUS":
                PluginInstance.ApiClient.SendPaymentInfo(paymentInfo, "BONUS");
                break;

            case "BONUS_DISCOUNT":
                PluginInstance.ApiClient.SendPaymentInfo(paymentInfo, "BONUS_DISCOUNT");
                break;

            case "DISCOUNT":
                PluginInstance.ApiClient.SendPaymentInfo(paymentInfo, "DISCOUNT");
                break;
        }
    }

    /// <summary>
    /// Completion and error notifications are ignored.
    /// </summary>
    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}
