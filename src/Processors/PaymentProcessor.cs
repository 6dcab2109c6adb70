namespace PluginInstance.Processors;

using System;
using System.Collections.Generic;
using DTOs;
using Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System.Linq;
using Helpers;
using Resto.Front.Api.Extensions;

public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
{
    /// <summary>
    /// Уникальный не локализуемый ключ системы типа оплаты
    /// </summary>
    public string PaymentSystemKey => "Bindl Payment API";

    /// <summary>
    /// Локализуемое наименование системы типа оплаты
    /// </summary>
    public string PaymentSystemName => "Bindl Payment";

    /// <summary>
    /// Событие, возникающее на клиенте, после успешного создания и добавления нового типа оплаты
    /// </summary>
    /// <param name="order">Заказ, в который был добавлен тип оплаты</param>
    /// <param name="paymentItem">Детали нового типа оплаты</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="operationService">Интерфейс для выполнения базовых операций над заказом</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="viewManager">Интерфейс для взаимодействия с UI</param>
    public void OnPaymentAdded(
        IOrder order,
        IPaymentItem paymentItem,
        IUser cashier,
        IOperationService operationService,
        IReceiptPrinter printer,
        IViewManager viewManager,
        IPaymentDataContext context)
    {
        // Any exception below shows a popup and removes the payment item, so a bonus payment is
        // never left in the order unchecked.
        try
        {
            PluginContext.Log.Info($"Try to pay by Bindl payment order with number {order.Number}");

            // The guest card is read from the order's external data; without it there is nothing
            // to validate the bonus payment against.
            var orderExternalData = OrderExternalData.JsonDeserializer(order.TryGetOrderExternalDataByKey("Bindl card_number"));
            string? cardNumber = orderExternalData?.CardNumber;
            // Payment changes and deletions run under the configured plugin user's credentials,
            // not the cashier's.
            ICredentials? authorisation = PluginContext.Operations.AuthenticateByPin(PluginSettingsHelper.IikoUserPin);
            // An empty or missing card number means no loyalty guest is attached, so the payment
            // item is removed at once.
            if (string.IsNullOrEmpty(cardNumber))
            {
                PluginContext.Log.Warn($"Guest Bindl not found in order {order.Number} (id: {order.Id}). It is not possible to add the Bindl payment type.");
                viewManager.ShowErrorPopup("Гость в заказе не найден");
                operationService.DeletePaymentItem(paymentItem, order, authorisation);
                return;
            }

            // Card info is fetched before the card type check, so a lookup failure is handled by
            // the catch block and removes the payment.
            BindlCardInfo cardInfo = PluginInstance.ApiClient.GetCardInfoByCardNumber(cardNumber);

            // Only non-deleted product lines are sent, keyed by product id; the observer keys
            // lines by item id instead.
            List<Product> products = order.Items.OfType<IOrderProductItem>()
                                      .Where(i => !i.Deleted).Select(x => new Product
                                      {
                                          Id = x.Product.Id.ToString(),
                                          Title = x.Product.Name,
                                          Count = x.Amount,
                                          Cost = x.Cost
                                      })
                                      .ToList();

            PaymentDiscount request = new()
            {
                CardNumber = cardNumber,
                Products = products,
                Sum = order.ResultSum
            };

            // For card types other than BONUS and BONUS_DISCOUNT the method returns and the
            // payment item stays as entered, with no limit applied.
            if (cardInfo.Type != "BONUS" && cardInfo.Type != "BONUS_DISCOUNT")
            {
                return;
            }

            PaymentResponse? response = cardInfo.Type == "BONUS"
                ? PluginInstance.ApiClient.GetPaymentByCard(request, "BONUS")
                : PluginInstance.ApiClient.GetPaymentByCard(request, "BONUS_DISCOUNT");

            PluginContext.Log.Info(response == null
                ? "Guest not found or incorect card number. Response from Bindl is null."
                : $"Get bonuses info about current client. Max bonuses to spent: {response.BonusesToSpent}");

            // A null response goes to the catch block, which removes the unchecked payment item.
            if (response == null)
            {
                throw new Exception("Response from Bindl is null.");
            }

            operationService.AddNotificationMessage($"Бонусы доступные к списанию для текущего заказа: {response.BonusesToSpent}", "Bindl Plugin");
            // The payment is capped at the allowed bonuses. For example, entering 500 with 300
            // allowed sets the item to 300, while entering 200 keeps 200. The third argument
            // passes the allowed amount in both branches.
            if (paymentItem.Sum > response.BonusesToSpent)
            {
                operationService.ChangePaymentItemSum(response.BonusesToSpent, 0m, response.BonusesToSpent, paymentItem, order, authorisation);
            }
            else
            {
                operationService.ChangePaymentItemSum(paymentItem.Sum, 0m, response.BonusesToSpent, paymentItem, order, authorisation);
            }
        }
        catch (Exception)
        {
            viewManager.ShowErrorPopup("Ошибка, при попытке добавить тип оплаты. Проверьте подключение к интернету или обратитесь в техническую поддержку.");
            // The order is re-read by id because the passed-in instance may be stale after earlier
            // edits, and the stored plugin credentials are used because the local authorisation
            // may not exist if the failure came before it.
            operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), PluginInstance.Credentials);
        }
    }

    /// <summary>
    /// Возврат средств не привязанный к заказу
    /// </summary>
    /// <param name="sum">Сумма оплаты</param>
    /// <param name="orderId">Номер заказа</param>
    /// <param name="paymentTypeId">Id банковского типа оплаты</param>
    /// <param name="pointOfSale">Включает в себя информацию об имени и адресе ресторана</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
        // With an order id present nothing happens; only the case without an order shows a popup.
        if (!orderId.HasValue)
        {
            viewManager.ShowErrorPopup("Return payment without order not supported!");
        }
    }

    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        // The refund happens only in the POS; loyalty points are not returned through the service
        // and have to be returned by hand.
        viewManager.ShowOkPopup("Возврат", "Возврат осуществлен только в iiko. Bindl баллы необходимо вернуть вручную.");
    }

    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
        // Silent payment is never offered, so this payment type always goes through the
        // interactive path.
        return false;
    }

    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        return false;
    }

    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
    }

    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Сбор данных перед добавлением типа оплаты, на клиенте
    /// </summary>
    /// <param name="orderId"> Идентификатор заказа </param>
    /// <param name="paymentTypeId"> Идентификатор типа оплат </param>
    /// <param name="cashier"> Пользователь, добавивший тип оплаты</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="viewManager">Интерфейс для взаимодействия с UI</param>
    /// <param name="context"> Содержит данные, которые нам нужно отправить на сервер Bindl при вызове API </param>
    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Экстренная отмена платежа
    /// </summary>
    /// <param name="sum">Сумма оплаты</param>
    /// <param name="orderId">Номер заказа</param>
    /// <param name="paymentTypeId">Id банковского типа оплаты</param>
    /// <param name="transactionId">Id предыдущей транзакции</param>
    /// <param name="pointOfSale">Включает в себя информацию об имени и адресе ресторана</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="viewManager">Интерфейс для взаимодействия с UI</param>
    /// <param name="context"> Содержит данные, которые нам нужно отправить на сервер Bindl при вызове API </param>
    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Экстренная отмена платежа
    /// </summary>
    /// <param name="sum">Сумма оплаты</param>
    /// <param name="orderId">Номер заказа</param>
    /// <param name="paymentTypeId">Id банковского типа оплаты</param>
    /// <param name="transactionId">Id предыдущей транзакции</param>
    /// <param name="pointOfSale">Включает в себя информацию об имени и адресе ресторана</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="context"> Содержит данные, которые нам нужно отправить на сервер Bindl при вызове API </param>
    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Тихая отмена платежа
    /// </summary>
    /// <param name="sum">Сумма оплаты</param>
    /// <param name="orderId">Номер заказа</param>
    /// <param name="paymentTypeId">Id банковского типа оплаты</param>
    /// <param name="transactionId">Id предыдущей транзакции</param>
    /// <param name="pointOfSale">Включает в себя информацию об имени и адресе ресторана</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="context"> Содержит данные, которые нам нужно отправить на сервер Bindl при вызове API </param>
    public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Вызывается на клиенте перед удалением способа оплаты
    /// </summary>
    /// <param name="order">Заказ, в который был добавлен тип оплаты</param>
    /// <param name="paymentItem">Детали нового типа оплаты</param>
    /// <param name="cashier">Пользователь, добавивший тип оплаты</param>
    /// <param name="operationService">Интерфейс для выполнения базовых операций над заказом</param>
    /// <param name="printer">Интерфейс для печати документов</param>
    /// <param name="viewManager">Интерфейс для взаимодействия с UI</param>
    public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }
}
