/*
 * Handles loyalty-card actions in the POS front: applying a card discount before an order's bill,
 * and a menu button that either binds a guest to the order (check-in) or shows a card's balance.
 * BeforeOrderBill reads a card number that was stored as JSON external data on the order under the
 * key "Bindl card_number". It fetches the card through PluginInstance.ApiClient and hands it to
 * BindlOrderHandler.AddDiscountBeforeBillOrder. ShowCheckinDialog writes that same key after
 * resolving a card by barcode or phone and attaching a front client, so a check-in must come
 * before billing for a discount to apply. Both entry points catch and log every exception.
 */
using Newtonsoft.Json;
using PluginInstance.DTOs;
using PluginInstance.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.Handlers
{
    internal class BindlLoyaltyHandler
    {
        /// <summary>
        /// Expects a New order that carries the card external data. The discount is applied only
        /// when the stored number resolves to card info through the API.
        /// </summary>
        internal static void BeforeOrderBill((Resto.Front.Api.Data.Orders.IOrder order, IUser user, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) menuTuple)
        {
            try
            {
                var cardNumber = OrderExternalData.JsonDeserializer(menuTuple.order.TryGetOrderExternalDataByKey("Bindl card_number"))?.CardNumber;

                var order = menuTuple.order;

                // The status check runs before the card-number check, so any order past New gets
                // the error popup, even one with no card bound. The popup asks the cashier to
                // cancel the precheck first.
                if (order.Status != Resto.Front.Api.Data.Orders.OrderStatus.New)
                {
                    menuTuple.vm.ShowErrorPopup("Для изменения заказа необходимо отменить пречек");
                    return;
                }

                // A missing key or undeserializable data gives a null number through the
                // null-conditional above, and the method ends quietly with no discount.
                if (string.IsNullOrEmpty(cardNumber))
                    return;
                
                PluginContext.Log.Info($"Applying discount for order");

                var cardInfo = PluginInstance.ApiClient.GetCardInfoByCardNumber(cardNumber);

                // A null API result ends without a discount and without a message.
                if (cardInfo == null)
                    return;

                BindlOrderHandler.AddDiscountBeforeBillOrder(order, menuTuple.os, cardInfo, cardNumber, false);
            }
            catch (Exception ex)
            {
                // Failures are only written to the plugin log; the cashier sees nothing.
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Offers a two-item chooser. Index 0 runs check-in and index 1 runs the balance check; any
        /// other returned index matches no case and does nothing.
        /// </summary>
        internal static void CheckinButtonPressed((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) menuTuple)
        {
            try
            {
                var viewManager = menuTuple.vm;
                var operationService = menuTuple.os;

                var keys = new List<String>()
                {
                    "Check in",
                    "Проверка баланса"
                };

                var chosenOption = viewManager.ShowChooserPopup("Bindl", keys);
                // Authenticates with the configured PIN before the choice is acted on, so this
                // runs even for the balance check. The credentials are used only on the check-in
                // path.
                var credentials = PluginContext.Operations.AuthenticateByPin(PluginSettingsHelper.IikoUserPin);

                switch (chosenOption)
                {
                    case 0:
                        ShowCheckinDialog(menuTuple, credentials);
                        break;
                    case 1:
                        ShowCheckBalanceDialog(operationService, viewManager);
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// The dialog enables phone, barcode and card-slider input. Only barcode and phone results
        /// are matched; any other result leaves cardInfo null.
        /// </summary>
        private static void ShowCheckinDialog((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) menuTuple, ICredentials credentials)
        {
            var settings = new Resto.Front.Api.UI.ExtendedInputDialogSettings()
            {
                EnablePhone = true,
                EnableBarcode = true,
                EnableCardSlider = true,
                TabTitlePhone = "Введите номер телефона",
                TabTitleBarcode = "Отсканируйте карту клиента"
            };

            var dialog = menuTuple.vm.ShowExtendedInputDialog("Bindl", "Введите номер телефона гостя или отсканируйте карту", settings);

            BindlCardInfo? cardInfo;
            switch (dialog)
            {
                case Resto.Front.Api.Data.View.BarcodeInputDialogResult bcr when bcr != null:
                    cardInfo = TryAddClientToOrderByCard(menuTuple, bcr, credentials);
                    break;
                case Resto.Front.Api.Data.View.PhoneInputDialogResult pir when pir != null:
                    cardInfo = TryAddClientToOrderByPhone(menuTuple, pir, credentials);
                    break;
                default:
                    cardInfo = null;
                    break;
            }

            // пересохранение заказа после добавления клиента.
            menuTuple.order = menuTuple.os.GetOrderById(menuTuple.order.Id);
            // menuTuple is a value tuple passed by value, so assigning the reloaded order changes
            // only this method's copy. The reload also happens when no card was resolved.
            if (cardInfo == null)
                return;
            // Finds the server-side order id by comparing each cached API order's Id with this
            // order's Id as a string. When none matches, a null id is stored in the external data.
            var bindlOrder = BindlOrderHandler.BindlOrdersFromApi.FirstOrDefault(i => i?.Id == menuTuple.order.Id.ToString())?.IdServer;
            var orderExternalData = new OrderExternalData(bindlOrder, cardInfo?.Number, cardInfo.Loyalty.DiscountPercent, false);
            var json = JsonConvert.SerializeObject(orderExternalData);
            
            // This key must match exactly the one BeforeOrderBill reads, or the bill step will
            // never find the card.
            menuTuple.os.AddOrderExternalData("Bindl card_number", json, false, menuTuple.order, credentials);
        }

        /// <summary>
        /// Uses the scanned barcode both as the client key and as the card number. Both API lookups
        /// must succeed; otherwise a popup is shown and null is returned, so no external data is
        /// written.
        /// </summary>
        private static BindlCardInfo? TryAddClientToOrderByCard((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) menuTuple,
            Resto.Front.Api.Data.View.BarcodeInputDialogResult barcodeInputDialogResult, ICredentials credentials)
        {
            var client = PluginInstance.ApiClient.GetClient(barcodeInputDialogResult.Barcode);
            var bindlCardInfo = PluginInstance.ApiClient.GetCardInfoByCardNumber(barcodeInputDialogResult.Barcode);

            if (client == null || bindlCardInfo == null)
            {
                menuTuple.vm.ShowClosePopup("Bindl", "Карта не зарегистрирована в системе");
                return null;
            }

            var iikoClient = ClientHelper.GetOrCreateClient(bindlCardInfo, client.Phone, credentials);

            // When a guest with the client's name is already on the order, the client is removed
            // before AddClientToOrder, so a repeated check-in re-adds it.
            if (menuTuple.order.Guests.FirstOrDefault(x => x.Name == iikoClient.Name) != null)
            {
                menuTuple.os.RemoveOrderClient(menuTuple.order, iikoClient, credentials);
            }

            menuTuple.os.AddClientToOrder(menuTuple.order, iikoClient, credentials);
            menuTuple.os.AddNotificationMessage($"Гость привязан {iikoClient.Name}", "Bindl Plugin", TimeSpan.FromSeconds(8));
            return bindlCardInfo;
        }

        /// <summary>
        /// Chains phone number, then GetUserCards, then the card number, then
        /// GetCardInfoByCardNumber, with a separate popup for each failed step. The typed phone
        /// number, not one from the API, goes into GetOrCreateClient.
        /// </summary>
        private static BindlCardInfo? TryAddClientToOrderByPhone((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) menuTuple,
            Resto.Front.Api.Data.View.PhoneInputDialogResult phoneInputDialogResult, ICredentials credentials)
        {
            var card = PluginInstance.ApiClient.GetUserCards(phoneInputDialogResult.PhoneNumber);
            if (card == null)
            {
                menuTuple.vm.ShowClosePopup("Bindl", "Номер телефона не найден");
                return null;
            }

            var bindlCardInfo = PluginInstance.ApiClient.GetCardInfoByCardNumber(card.Number);

            if (bindlCardInfo == null)
            {
                menuTuple.vm.ShowClosePopup("Bindl", "Указанная карта не найдена");
                return null;
            }

            var iikoClient = ClientHelper.GetOrCreateClient(bindlCardInfo, phoneInputDialogResult.PhoneNumber, credentials);

            if (menuTuple.order.Guests.FirstOrDefault(x => x.Name == iikoClient.Name) != null)
            {
                menuTuple.os.RemoveOrderClient(menuTuple.order, iikoClient, credentials);
            }
            menuTuple.os.AddClientToOrder(menuTuple.order, iikoClient, credentials);
            menuTuple.os.AddNotificationMessage($"Гость привязан {iikoClient.Name}", "Bindl Plugin", TimeSpan.FromSeconds(8));
            return bindlCardInfo;
        }

        /// <summary>
        /// Barcode-only variant of check-in that changes nothing on the order. It needs both card
        /// info and a client record, then shows the card as a notification.
        /// </summary>
        private static void ShowCheckBalanceDialog(Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm)
        {
            var settings = new Resto.Front.Api.UI.ExtendedInputDialogSettings()
            {
                EnableBarcode = true,
                TabTitleBarcode = "Отсканируйте карту клиента"
            };

            var dialog = vm.ShowExtendedInputDialog("Bindl", "Отсканируйте карту клиента", settings);

            if (dialog is Resto.Front.Api.Data.View.BarcodeInputDialogResult barcodeInputDialogResult && dialog != null)
            {
                var result = PluginInstance.ApiClient.GetCardInfoByCardNumber(barcodeInputDialogResult.Barcode);
                var client = PluginInstance.ApiClient.GetClient(barcodeInputDialogResult.Barcode);
                if (result == null || client == null)
                {
                    vm.ShowClosePopup("Bindl", "Карта не зарегистрирована в системе");
                    return;
                }
                DisplayCardInfo(os, result);
            }
        }

        /// <summary>
        /// Builds the notification from card Type: CHOP shows only the name, DISCOUNT adds the
        /// discount percent, BONUS adds bonus balance and cashback percent, and BONUS_DISCOUNT
        /// shows all three.
        /// </summary>
        private static void DisplayCardInfo(Resto.Front.Api.IOperationService operationService, BindlCardInfo cardInfo)
        {
            switch (cardInfo.Type)
            {
                case "CHOP":
                    operationService.AddNotificationMessage($"Bindl: {cardInfo.User.Fio}", "Bindl Plugin");
                    return;
                case "DISCOUNT":
                    operationService.AddNotificationMessage($"Bindl: {cardInfo.User.Fio}. Процент скидки: {cardInfo.Loyalty.DiscountPercent}%.", "Bindl Plugin");
                    return;
                case "BONUS":
                    operationService.AddNotificationMessage($"Bindl: {cardInfo.User.Fio}. Баланс бонусов: {cardInfo.Loyalty.Bonuses}. Процент кэшбека: {cardInfo.Loyalty.BonusPercent}%",
                        "Bindl Plugin");
                    return;
                case "BONUS_DISCOUNT":
                    operationService.AddNotificationMessage($"Bindl: {cardInfo.User.Fio}. Баланс бонусов: {cardInfo.Loyalty.Bonuses}. Процент скидки: {cardInfo.Loyalty.DiscountPercent}%. Процент кэшбека: {cardInfo.Loyalty.BonusPercent}%",
                        "Bindl Plugin");
                    return;
                default:
                    // This exception reaches the catch in CheckinButtonPressed, where it is logged
                    // and no notification appears.
                    throw new Exception($"There is no such card type {cardInfo.Type}");
            }
        }
    }
}
