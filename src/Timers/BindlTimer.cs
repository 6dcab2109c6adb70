/*
 * Runs two periodic jobs on System.Threading timers: sending the terminal's menu products to the
 * Bindl API and polling it for order updates. Both timers sit in static fields and start
 * immediately, so the most recently constructed instance owns the running pair, and the static
 * Update methods and the manual menu button act on them without an instance. Each order pass
 * drains all pending updates into the local store and then hands off to the order handler in a
 * fixed order, but only while the handler reports it is free.
 */
using PluginInstance.Api;
using PluginInstance.DB;
using PluginInstance.DTOs;
using PluginInstance.Handlers;
using PluginInstance.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PluginInstance.Timers
{
    public class BindlTimer : IDisposable
    {
        private static Timer _sendProductInfoTimer;
        private static Timer _updateBindlOrdersTimer;
        private static TimeSpan _timeOutSendProduct;
        private static TimeSpan _timeOutUpdateBindlOrders;
        /// <summary>
        /// True while an update pass runs; reset when the pass completes and when it fails with an
        /// ordinary exception.
        /// </summary>
        public static bool UpdateBindlOrdersProcessing { get; private set; }

        public BindlTimer()
        {
            // A setting of 0 gives 5 minutes, otherwise that many minutes. The order poll uses 10
            // seconds for any setting of 5 or below, so 3 gives 10 s and 30 gives 30 s.
            _timeOutSendProduct = PluginSettingsHelper.SendNomenclatureTimeoutFromMin == 0 ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(PluginSettingsHelper.SendNomenclatureTimeoutFromMin);
            _timeOutUpdateBindlOrders = PluginSettingsHelper.UpdateOrdersTimeoutFromSec <= 5 ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(PluginSettingsHelper.UpdateOrdersTimeoutFromSec);

            // A due time of zero fires both callbacks at once on pool threads, so the first send
            // and the first poll start during construction.
            _sendProductInfoTimer = new Timer(SendNomenclature, null, TimeSpan.Zero, _timeOutSendProduct);
            _updateBindlOrdersTimer = new Timer(UpdateOrders, null, TimeSpan.Zero, _timeOutUpdateBindlOrders);
        }

        private void UpdateOrders(object state)
        {
            UpdateOrders();
        }

        private void SendNomenclature(object state)
        {
            SendNomenclature();
        }

        /// <summary>
        /// Plugin-menu handler; it runs the same pass on the calling thread and returns early if
        /// the order handler is busy.
        /// </summary>
        internal static void ManualCheckUpdates((Resto.Front.Api.UI.IViewManager, Resto.Front.Api.IReceiptPrinter) tuple)
        {
            UpdateOrders();
        }

        /// <summary>
        /// Changing the due time to zero reruns the poll now and reschedules it. A BindlTimer must
        /// have been constructed first, or the field is null.
        /// </summary>
        public static void UpdateUpdateBindlOrdersTimer()
        {
            _timeOutUpdateBindlOrders = PluginSettingsHelper.UpdateOrdersTimeoutFromSec <= 5 ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(PluginSettingsHelper.UpdateOrdersTimeoutFromSec);
            _updateBindlOrdersTimer.Change(TimeSpan.Zero, _timeOutUpdateBindlOrders);
        }

        /// <summary>
        /// Same as the method above, applied to the product send with the 0-means-5-minutes rule.
        /// </summary>
        public static void UpdateSendProductInfoTimer()
        {
            _timeOutSendProduct = PluginSettingsHelper.SendNomenclatureTimeoutFromMin == 0 ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(PluginSettingsHelper.SendNomenclatureTimeoutFromMin);
            _sendProductInfoTimer.Change(TimeSpan.Zero, _timeOutSendProduct);
        }

        private void SendNomenclature()
        {
            try
            {
                PluginContext.Operations.AddWarningMessage("Началась отправка номенклатуры в Bindl. Пожалуйста, подождите...", PluginInstance.Sender);

                var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();
                var restaurantSections = PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalGroup).ToList() ?? [];
                var products = PluginContext.Operations.GetActiveProducts()?.ToList() ?? [];
                var productsForSend = new List<Resto.Front.Api.Data.Assortment.IProduct>();

                foreach (var product in products)
                {
                    // A product is added once when any of its menu sections matches a section of
                    // this terminal group by id; the break keeps it from being added again.
                    var productSections = product.GetIncludedInMenuSections().ToList();

                    foreach (var restSection in restaurantSections)
                        if (productSections.FirstOrDefault(s => s.Id == restSection.Id) != null)
                        {
                            productsForSend.Add(product);
                            break;
                        }
                }

                // When nothing matches, nothing is sent and the next tick tries again.
                if (restaurantSections.Count == 0 || productsForSend.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage($"Не найдена номенклатура для отправки в Bindl. Повторная попытка через {PluginSettingsHelper.SendNomenclatureTimeoutFromMin} минут.", PluginInstance.Sender);
                    PluginContext.Log.Warn($"Products will not be sent because no active products could be found for this terminal.");
                    return;
                }

                var productsInfo = new List<ProductInfo>(ProductInfo.GetProductsInfo(productsForSend));

                PluginContext.Log.Info($"Count products for send: {productsForSend.Count}");

                PluginInstance.ApiClient.SendProductsInfo(productsInfo);

                PluginContext.Operations.AddNotificationMessage("Номенклатура успешно отправлена в Bindl.", PluginInstance.Sender);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error send nomenclature to Bindl.", ex);
                PluginContext.Operations.AddErrorMessage($"Произошла ошибка при отправке номенклатуры в Bindl. Повторная попытка через {PluginSettingsHelper.SendNomenclatureTimeoutFromMin} минут.", PluginInstance.Sender);
            }
        }

        private static void UpdateOrders()
        {
            try
            {
                // Skips the whole pass, including the draining of updates, while the order handler
                // is busy.
                if (!BindlOrderHandler.ProcessIsFree) return;

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info($"Start UpdateOrders");

                UpdateBindlOrdersProcessing = true;
                var order = PluginInstance.ApiClient.GetUpdate();
                // Keeps calling GetUpdate until it returns null or an order whose Id is the
                // empty-Guid string, storing each result as a waiting update.
                while (order != null && order?.Id != Guid.Empty.ToString())
                {
                    BindlDbOrders.AddOrUpdateWaitingUpdateOrder(order);
                    order = PluginInstance.ApiClient.GetUpdate();
                }
                // Stored updates are applied before new orders are created.
                BindlOrderHandler.UpdateListOrders();
                BindlOrderHandler.CheckUpdatesOrders();
                BindlOrderHandler.CreateNewOrders();
                UpdateBindlOrdersProcessing = false;

                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info($"Stop UpdateOrders");
            }
            catch (ThreadAbortException)
            { }
            catch (Exception e)
            {
                // Clears the busy flag before reporting the error; the next tick tries again.
                UpdateBindlOrdersProcessing = false;
                PluginContext.Log.Error("Error update orders by timer.", e);
                PluginContext.Operations.AddErrorMessage("Не обновить заказы Bindl по таймеру!\n" + e.Message, PluginInstance.Sender);
            }
        }

        public void Dispose()
        {
            // Disposes whatever the static fields hold now, which are this instance's timers only
            // if no newer BindlTimer has been constructed.
            _sendProductInfoTimer?.Dispose();
            _updateBindlOrdersTimer?.Dispose();
        }
    }
}
