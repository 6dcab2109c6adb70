/*
 * Hosts the Bindl integration inside the Resto.Front.Api plugin host. Init builds the settings
 * service from the host's configuration. Start then registers buttons, notification subscriptions,
 * the payment processor and a local order store into one disposable list, checks the configured
 * pin, payment types and discount, and processes pending orders. Product and stop-list sending and
 * periodic order polling begin once all cafe sessions are open, either right away or when a
 * session opens. The public static fields (API client, credentials, resolved payment types) are
 * filled here and read by handlers and timers, so they only hold values after Init.
 */
using PluginInstance.Abstractions;
using PluginInstance.Api;
using PluginInstance.DB;
using PluginInstance.DTOs;
using PluginInstance.Handlers;
using PluginInstance.Helpers;
using PluginInstance.Observers;
using PluginInstance.Processors;
using PluginInstance.Services;
using PluginInstance.Timers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Organization.Sections;

namespace PluginInstance
{
    [Export(typeof(Get.Front.BindlPlugin.Abstractions.IPluginInstance))]
    [Serializable]
    public class PluginInstance : Get.Front.BindlPlugin.Abstractions.IPluginInstance, IDisposable
    {
        public string Name => PluginConfigHelper.InstanceName;
        public string InstancePath => PluginConfigHelper.InstancePath;
        public string Version => PluginConfigHelper.Version;
        public string FullName => Name + "[" + Version + "]";
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Starts true so the instance reads as stopped until Init runs; BeforeReboot sets it back
        /// to true.
        /// </summary>
        public bool IsStoped { get; private set; } = true;

        public const string Sender = "Bindl Plugin";
        public const string PaymentSystemKey = "Bindl Payment API";
        public const string ExternalDataKey = "Bindl card_number";
        public const string DefaultDeliveryStreet = "----------";
        /// <summary>
        /// A main cash desk registers this processor as its payment system, and its
        /// PaymentSystemKey selects the plugin's own payment types in CheckPayments and
        /// PrintPayments.
        /// </summary>
        public static PaymentProcessor PaymentProcessor = new PaymentProcessor();
        /// <summary>
        /// Assigned in Init before Start; BindlTimer callbacks call it from thread-pool threads.
        /// </summary>
        public static BindlApiClient ApiClient;
        public static bool isMainCashDesk;
        public static ICredentials Credentials;
        /// <summary>
        /// CheckPayments fills these three by matching the configured ids; a type whose id is not
        /// found stays null and startup still continues.
        /// </summary>
        public static IPaymentType BindlPayment;
        public static IPaymentType BindlLoyaltyPayment;
        public static IPaymentType BindlExternalBonusPayment;
        /// <summary>
        /// Holds everything Dispose must release: button handles, notification subscriptions, the
        /// payment-system registration, the order store, and the current stop-list observer and
        /// timer.
        /// </summary>
        private List<IDisposable> _disposableList = [];

        private StopListObserver? _stopList;
        private BindlTimer _bindlTimer;

        private readonly List<IDisposable> _subscriptions = [];

        public event EventHandler<bool> OnRequestRebootFromInstance;
        public event EventHandler<Get.Front.BindlPlugin.Dtos.InstanceConfigurations> OnConfigChangedFromInstance;
        public event EventHandler<Get.Front.BindlPlugin.EventArguments.ConfigInstanceEventArgs> OnNeedConfigInstance;

        public static ConfigService ConfigService { get; private set; }

        public void Init()
        {
            PluginContext.Log.Info(FullName + "_Init from path '" + InstancePath + "'.");
            IsInitialized = true;
            IsStoped = false;
            // DI must be set up before ConfigService and the buttons controller can be resolved
            // below.
            DependencyInjectionHelper.Initialize();
            // The DI singleton that every settings getter reads; it is initialised before the
            // loader's values are written into it.
            ConfigService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
            ConfigService.Initialize();
            var configInit = new Get.Front.BindlPlugin.EventArguments.ConfigInstanceEventArgs();
            // Raised synchronously so a subscriber can fill configInit.Config before it is
            // written; with no subscriber the args object is passed on as its constructor left it.
            OnNeedConfigInstance?.Invoke(this, configInit);
            ConfigService.UpdateConfigFile(configInit.Config);
            DependencyInjectionHelper.GetService<IButtonsController>().CreateButtons();
            // Both global handlers only log, which keeps failures on timer and task threads
            // visible in the plugin log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // Created before Start because Start may construct BindlTimer, whose timers fire
            // immediately and call ApiClient.
            ApiClient = new BindlApiClient();            
            Start();
        }

        private void Start()
        {
            try
            {
                // Each registration returns a handle whose disposal removes it, so every handle is
                // kept in _disposableList.
                _disposableList.Add(PluginContext.Operations.AddButtonToOrderEditScreen("Bindl", BindlLoyaltyHandler.CheckinButtonPressed));
                _disposableList.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(BindlLoyaltyHandler.BeforeOrderBill));
                _disposableList.Add(PluginContext.Notifications.OrderChanged.Subscribe(new OrderObserver()));
                _disposableList.Add(PluginContext.Notifications.ServiceChequePrinted.Subscribe(BindlOrderHandler.CheckStatusAfterServicePrint));
                // Each time a cafe session opens, the tuple overload rebuilds the stop-list
                // observer and the timers.
                _disposableList.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(SendStopListAndProducts));
                _disposableList.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(BindlOrderHandler.CheckBillOrder));
                _disposableList.Add(PluginContext.Operations.AddButtonToPluginsMenu("Bindl Plugin: Получить обновления по заказам", BindlTimer.ManualCheckUpdates));
                _disposableList.Add(new BindlDbOrders());

                // These checks swallow their own exceptions (CheckPayments and CheckDiscount show
                // the error and log available choices), so a bad id still lets the plugin start with
                // null payment fields.
                CheckPin();
                // On a main cash desk this also registers the payment processor, before the
                // payment types are looked up.
                CheckMainCash();
                CheckDiscount();
                CheckPayments();

                BindlOrderHandler.SendOldOrders();
                BindlDbOrders.RemoveOldOrders();
                BindlOrderHandler.CheckCurrentOrders();

                // The token is always masked; the other values are logged only when full logging
                // is on.
                if (PluginSettingsHelper.FullLog)
                    PluginContext.Log.Info($"Current settings:" +
                        $"\nEnd Point: {PluginSettingsHelper.Endpoint}" +
                        $"\nToken: ***" +
                        $"\nTimeout Requests: {PluginSettingsHelper.RequestsTimeoutFromSec}" +
                        $"\nTimeout Send Nomenclature: {PluginSettingsHelper.SendNomenclatureTimeoutFromMin}" +
                        $"\nFlexible Discount Id: {PluginSettingsHelper.FlexibleDiscountId}" +
                        $"\nBonus Payment Id: {PluginSettingsHelper.BonusPaymentId}" +
                        $"\nExternal Payment Id: {PluginSettingsHelper.ExternalPaymentId}" +
                        $"\nExternal Bonus Payment Id: {PluginSettingsHelper.ExternalBonusPaymentId}");

                // If not all sessions are open yet, sending waits for the CafeSessionOpening
                // subscription above.
                if (PluginContext.Operations.IsAllCafeSessionsOpen())
                    SendStopListAndProducts();

                PluginContext.Operations.AddNotificationMessage("Bindl плагин успешно запущен!", Sender);
            }
            catch (AuthenticationException authEx)
            {
                // A failed authentication stops startup and asks the host to shut the plugin down.
                PluginContext.Log.Error("Incorrect pin code.", authEx);
                PluginContext.Operations.AddErrorMessage("Не удалось запустить плагин. Проверьте корректность пинкода iikoFront в конфигурационном файле плагина", Sender);
                PluginContext.Shutdown();
            }
            catch (Exception e)
            {
                // The payment list is logged first so the log shows the valid ids next to the
                // failure.
                PrintPayments();
                PluginContext.Log.Error("Start plugin error.", e);
                PluginContext.Operations.AddErrorMessage("Не удалось запустить Bindl плагин!\n" + e.Message, Sender);
                PluginContext.Shutdown();
            }
        }

        private void CheckPayments()
        {
            try
            {
                // These are the types attached to the plugin's own payment system. The bonus
                // payment is taken from this list, while the order and external-bonus payments
                // come from all enabled, visible, externally processable types.
                var bindlPayments = new List<IPaymentType>(PluginContext.Operations.GetActivePaymentTypes(PaymentProcessor.PaymentSystemKey));

                var fullList = PluginContext.Operations.GetPaymentTypes()
                    .Where(i => i.IsEnabled && !i.IsHidden && i.CanBeExternalProcessed)
                    .ToList();

                BindlPayment = fullList.FirstOrDefault(i => i.Id == PluginSettingsHelper.ExternalPaymentId);
                BindlExternalBonusPayment = fullList.FirstOrDefault(i => i.Id == PluginSettingsHelper.ExternalBonusPaymentId);
                BindlLoyaltyPayment = bindlPayments.FirstOrDefault(i => i.Id == PluginSettingsHelper.BonusPaymentId);

                if (bindlPayments != null && bindlPayments.Count > 0 && BindlPayment != null && BindlLoyaltyPayment != null && BindlExternalBonusPayment != null)
                    return;

                // An empty plugin list is reported first, then a missing order payment. Any other
                // gap, whether the loyalty or the external-bonus type, gets the points message;
                // for example, with valid lists and an unknown ExternalBonusPaymentId the third
                // message is shown.
                throw new Exception(bindlPayments == null || bindlPayments.Count == 0 ? "Не найдены типы оплаты Bindl" :
                    BindlPayment == null ? "Не найден тип оплаты для оплаты заказов" : "Не найден тип оплаты для списания балов");
            }
            catch (Exception ex)
            { 
                // The error is shown and candidate ids are logged, but nothing is rethrown, so
                // Start carries on.
                PluginContext.Operations.AddErrorMessage(ex.Message, Sender);
                PrintPayments();
            }
        }

        private void PrintPayments()
        {
            string listPayments = "=============== Payment types list (plugin) ===============";

            // The ?. chain tolerates a null result from the host call, in which case only the
            // header is logged.
            PluginContext.Operations.GetActivePaymentTypes(PaymentProcessor.PaymentSystemKey)?.Where(p => p.IsEnabled && !p.IsHidden).ToList()?.ForEach(p => {
                listPayments += string.Format("\nId: {0} Name: {1}", p.Id, p.Name);
            });

            PluginContext.Log.Info(listPayments + "\n===========================================================");

            listPayments = "=============== Payment types list (external) ===============";

            // Unlike the lookup in CheckPayments, hidden types are not filtered out here, so this
            // log can list types that CheckPayments would skip.
            PluginContext.Operations.GetPaymentTypes()?.Where(p => p.IsEnabled && p.CanBeExternalProcessed).ToList()?.ForEach(p => {
                listPayments += string.Format("\nId: {0} Name: {1}", p.Id, p.Name);
            });

            PluginContext.Log.Info(listPayments + "\n============================================================");
        }

        private void CheckDiscount()
        {
            try
            {
                // TryGetDiscountTypeById returns null for an unknown id; that is turned into an
                // exception so the catch shows it and logs candidate discounts.
                if (PluginContext.Operations.TryGetDiscountTypeById(PluginSettingsHelper.FlexibleDiscountId) == null)
                    throw new Exception("Проверьте корректность guid скидки в конфигурационном файле");
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(ex.Message, Sender);
                PrintDiscount();
            }
        }

        private void PrintDiscount()
        {
            string listDiscounts = "=============== Discounts with flexible sum ===============";

            // Lists the non-deleted, active flexible-sum discounts as candidates for
            // FlexibleDiscountId.
            PluginContext.Operations.GetDiscountTypes()?.Where(d => !d.Deleted && d.IsActive && d.DiscountByFlexibleSum)?.ToList()?.ForEach(d => {
                listDiscounts += string.Format("\nId: {0} Name: {1}", d.Id, d.Name);
            });

            PluginContext.Log.Info(listDiscounts + "\n===========================================================");
        }

        public void CheckMainCash()
        {
            // The payment system is registered only when this terminal is configured as the main
            // cash desk, and the handle is kept so that Dispose unregisters it.
            isMainCashDesk = PluginSettingsHelper.IsMainCashDesk;
            if (isMainCashDesk)
                _disposableList.Add(PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor, false, default(Resto.Front.Api.Data.Payments.FiscalPaymentTypeGroup)));

            PluginContext.Log.Info($"Is Main Cash Desk: {isMainCashDesk}");
        }

        private void SendStopListAndProducts()
        {
            // The previous timer is disposed before the new one replaces it; the stop-list
            // observer is one shared instance and stays subscribed.
            if (_disposableList.Contains(_bindlTimer))
                _disposableList.Remove(_bindlTimer);
            if (_disposableList.Contains(_stopList))
                _disposableList.Remove(_stopList);
            // This must run before new BindlTimer(). The timers live in static fields, so
            // disposing after construction would stop the new timers rather than the old ones.
            _bindlTimer?.Dispose();

            _stopList = StopListObserver.Initialize();
            _bindlTimer = new BindlTimer();

            _disposableList.Add(_stopList);
            _disposableList.Add(_bindlTimer);

            // Pushes the current stop list right away.
            _stopList.SendStopListWhenPluginStarted();
        }

        /// <summary>
        /// Adapter matching the payload of the CafeSessionOpening notification; the printer and
        /// view manager are ignored.
        /// </summary>
        private void SendStopListAndProducts((IReceiptPrinter, Resto.Front.Api.UI.IViewManager) tuple)
        {
            SendStopListAndProducts();
        }

        private void CheckPin()
        {
            try
            {
                // On failure Credentials keeps its previous value, which is null on the first
                // start, and startup continues.
                Credentials = PluginContext.Operations.AuthenticateByPin(PluginSettingsHelper.IikoUserPin);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Incorrect pin code.", ex);
                PluginContext.Operations.AddErrorMessage("Проверьте корректность пинкода iikoFront в конфигурационном файле плагина", Sender);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The as cast gives null for a thrown object that is not an Exception, so only the
            // message is logged in that case.
            PluginContext.Log.Error("Unhandled exception in app domain", e.ExceptionObject as Exception);
        }

        public void Execute()
        {
            PluginContext.Log.Info(Name + "_Execute");
        }

        public void BeforeReboot(string sender)
        {
            PluginContext.Log.Info(Name + "_" + sender + "_Reboot");
            PluginContext.Operations.AddWarningMessage(global::PluginInstance.Properties.Resources.PluginRebooting, PluginConfigHelper.InstanceName);
            // Only marks the state; releasing resources is left to Dispose.
            IsStoped = true;
        }

        public void UpdateConfig(Get.Front.BindlPlugin.Dtos.InstanceConfigurations newConfig)
        {
            // ConfigService is assigned in Init, so this needs Init to have run first.
            ConfigService.UpdateConfigFile(newConfig);
        }

        public void Dispose()
        {
            // Releases buttons, subscriptions, the payment system, the local store and the timers,
            // newest first, and the settings button.
            _disposableList.AsEnumerable().Reverse().ToList().ForEach(d => d?.Dispose());
            // The buttons controller is resolved from DI instead of being stored, and it is
            // disposed after the list.
            DependencyInjectionHelper.GetService<IButtonsController>()?.Dispose();
        }
    }
}
