// Stand-in of the POS host's plugin SDK (Resto.Front.Api.*): the types and members the plugin uses,
// with the namespaces they are imported from. The in-memory terminal in Terminal.cs implements them.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        private static Action? _shutdown;

        public static ILog Log { get; private set; } = null!;
        public static IOperationService Operations { get; private set; } = null!;
        public static INotifications Notifications { get; private set; } = null!;
        public static IIntegration Integration { get; private set; } = null!;

        public static void Shutdown() => _shutdown?.Invoke();

        /// <summary>Stand-in entry: the host sets up the context before it loads a plugin.</summary>
        public static void Initialize(ILog log, IOperationService operations, INotifications notifications, IIntegration integration, Action shutdown)
        {
            Log = log;
            Operations = operations;
            Notifications = notifications;
            Integration = integration;
            _shutdown = shutdown;
        }
    }

    public interface INotifications
    {
        IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder, IOperationService, IViewManager)> ServiceChequePrinted { get; }
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionOpening { get; }
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<VoidValue> StopListProductsRemainingAmountsChanged { get; }
    }

    public interface IIntegration
    {
        string GetDataStorageDirectoryPath();
        string GetConfigsDirectoryPath();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IReceiptPrinter
    {
    }

    public struct VoidValue
    {
    }

    public interface ISubmitResult
    {
        IOrder Get(INewOrderStub stub);
    }

    public static class OperationArgumentExtensions
    {
        public static string? TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string sender, TimeSpan? timeout = null);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        void CancelBill(IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string? cardNumber, DateTime dateCreated, ICredentials credentials);
        IEditSession CreateEditSession();
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IProduct> GetActiveProducts();
        IEnumerable<IRemovalType> GetActiveRemovalTypes();
        IEnumerable<IGroupModifier> GetCommonGroupModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory);
        IEnumerable<ISimpleModifier> GetCommonSimpleModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory);
        IUser GetCurrentUser();
        IDiscountType GetDiscountTypeById(Guid id);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IFrontDeliverySettings GetFrontDeliverySettings();
        ITerminalsGroup GetHostTerminalsGroup();
        IOrder GetOrderById(Guid id);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IOrder> GetOrders(bool onlyOpened = false, bool onlyThisTerminal = false);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IEnumerable<IGroupModifier> GetSplittableGroupModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory);
        IEnumerable<ISimpleModifier> GetSplittableSimpleModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory);
        IReadOnlyDictionary<IStopListProductKey, decimal> GetStopListProductsRemainingAmounts();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        bool IsAllCafeSessionsOpen();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isDefault, FiscalPaymentTypeGroup fiscalGroup);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
        IEnumerable<IStreet> SearchStreets(string text, SearchType searchType, StreetFields fields, Guid? cityId);
        ISubmitResult SubmitChanges(IEditSession editSession, ICredentials credentials);
        IClient? TryGetClientByPhone(string phone, ICredentials credentials);
        IDiscountType? TryGetDiscountTypeById(Guid id);
        IOrder? TryGetOrderById(Guid id);
        string? TryGetOrderExternalDataByKey(IOrder order, string key);
        IProduct? TryGetProductById(Guid id);
        IProductGroup? TryGetProductGroupById(Guid id);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IEnumerable<ITable> Tables { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IEnumerable<IAppliedDiscountItem> AppliedDiscounts { get; }
        IEnumerable<IDiscountItem> Discounts { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        DateTime? BillTime { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IOrderType OrderType { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        IClient Client { get; }
        AddressDto Address { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        OrderItemStatus Status { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        DateTime? PrintTime { get; }
        IProductSize? Size { get; }
        IOrderGuestItem Guest { get; }
        IEnumerable<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IProductSize? Size { get; }
        decimal Amount { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IEnumerable<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        decimal Amount { get; }
        IProduct Product { get; }
        IProductGroup? ProductGroup { get; }
        bool Deleted { get; }
    }

    public interface IOrderGuestItem : IOrderGuestItemStub
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
        IPaymentType Type { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
        bool IsDefaultForServiceType { get; }
        bool IsActive { get; }
    }

    public interface IRemovalType
    {
        WriteoffType WriteoffType { get; }
        string Name { get; }
    }

    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum DeliveryStatus { New, Closed, Deleted }

    public enum OrderItemStatus { Added, Printed }

    public enum OrderServiceTypes { Common, DeliveryByCourier }

    public enum WriteoffType { None }

    public class WriteoffOptions
    {
        internal IRemovalType RemovalType { get; }

        private WriteoffOptions(IRemovalType removalType) => RemovalType = removalType;

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new(removalType);
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        ICompoundItemTemplate? Template { get; }
        IProductScale? Scale { get; }
    }

    public interface IPriceCategory
    {
    }

    public interface ICompoundItemTemplate
    {
        IProductScale Scale { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int DefaultAmount { get; }
    }

    public interface IGroupModifier
    {
        IEnumerable<IChildModifier> Items { get; }
        IProductGroup ProductGroup { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }
        int DefaultAmount { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
    }

    public interface IProductScale
    {
        IProductSize DefaultSize { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
    }

    public interface IStopListProductKey
    {
        IProduct Product { get; }
    }

    public static class ProductExtensions
    {
        public static IEnumerable<IRestaurantSection> GetIncludedInMenuSections(this IProduct product) => FrontApiStandIn.Product.Of(product).MenuSections;

        public static IEnumerable<IRestaurantSection> TryGetIncludedInMenuSections(this IProduct product) => FrontApiStandIn.Product.Of(product).MenuSections;

        /// <summary>
        /// This stub always returns an empty sequence, so no size ever counts as disabled; the real
        /// SDK reports the sizes disabled for the product.
        /// </summary>
        public static IEnumerable<IProductSize>? TryGetDisabledSizes(this IProduct product) => Enumerable.Empty<IProductSize>();

        public static IEnumerable<ISimpleModifier> GetSimpleModifiers(this IProduct product, IPriceCategory priceCategory) => FrontApiStandIn.Product.Of(product).SimpleModifiers;

        public static IEnumerable<IGroupModifier> GetGroupModifiers(this IProduct product, IPriceCategory priceCategory) => FrontApiStandIn.Product.Of(product).GroupModifiers;

        public static IProductGroup? TryGetParent(this IProduct product) => FrontApiStandIn.Product.Of(product).Parent;

        public static IEnumerable<IGroupModifier> GetCommonGroupModifiers(this ICompoundItemTemplate template, IPriceCategory priceCategory) => ((FrontApiStandIn.Template)template).CommonGroupModifiers;

        public static IEnumerable<ISimpleModifier> GetCommonSimpleModifiers(this ICompoundItemTemplate template, IPriceCategory priceCategory) => ((FrontApiStandIn.Template)template).CommonSimpleModifiers;
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        string Name { get; }
        IEnumerable<IClientPhone> Phones { get; }
    }

    public interface IClientPhone
    {
        string Value { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; } = "";
        public bool IsMain { get; set; }
    }

    public class AddressDto
    {
        public Guid StreetId { get; set; }
        public string? House { get; set; }
        public string? Building { get; set; }
        public string? Doorphone { get; set; }
        public string? Entrance { get; set; }
        public string? Flat { get; set; }
        public string? Floor { get; set; }
        public string? AdditionalInfo { get; set; }
    }

    public interface IStreet
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public T Entity { get; }

        public EntityChangedEventArgs(T entity) => Entity = entity;
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
        ITable DefaultTable { get; }
        IPriceCategory PriceCategory { get; }
    }

    public interface IPointOfSale
    {
    }

    public interface IFrontDeliverySettings
    {
        TimeSpan? SelfServiceDeliveryDuration { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IEnumerable<ITable> Tables { get; }
        ITerminalsGroup TerminalsGroup { get; }
    }

    public interface ITable
    {
        int Number { get; }
        string Name { get; }
        bool IsActive { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
        bool CanBeExternalProcessed { get; }
    }

    public enum FiscalPaymentTypeGroup { }

    public enum PaymentStatus { Incoming, Closed }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { Contains }

    public enum StreetFields { Name }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public abstract class InputDialogResult
    {
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public string Barcode { get; }

        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
    }

    public class PhoneInputDialogResult : InputDialogResult
    {
        public string PhoneNumber { get; }

        public PhoneInputDialogResult(string phoneNumber) => PhoneNumber = phoneNumber;
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        INewPaymentItemStub AddExternalPaymentItem(Guid paymentItemId, decimal sum, bool isProcessed, object? paymentData, object? itemData, IPaymentType paymentType, IOrderStub order, object? fiscalData);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
        INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup? productGroup, IOrderStub order, IOrderItemStub item, decimal? price = null);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize? size = null, decimal? price = null);
        IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item);
        INewDeliveryOrderStub CreateDeliveryOrder(Guid? id, DateTime created, string phone, AddressDto address, DateTime expectedDeliverTime, IOrderType orderType, IClient client, IUser user, string? comment, bool isSelfService);
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, Guid? id, bool isBanquet, IUser waiter);
        void DeleteDiscount(IDiscountItem discount, IOrder order);
        void DeleteOrderItem(IOrder order, IOrderRootItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items);
        void RenameOrderGuest(Guid guestId, string name, IOrder order);
        void SetOrderType(IOrderType orderType, IOrderStub order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { }
    public interface INewOrderStub : IOrderStub { }
    public interface INewDeliveryOrderStub : INewOrderStub { }
    public interface IOrderGuestItemStub { }
    public interface INewOrderGuestItemStub : IOrderGuestItemStub { }
    public interface IOrderItemStub { }
    public interface IOrderCookingItemStub : IOrderItemStub { }
    public interface IOrderProductItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemComponentStub : IOrderItemStub { }
    public interface INewPaymentItemStub { }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
        void ShowClosePopup(string title, string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        InputDialogResult? ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public string? TabTitlePhone { get; set; }
        public string? TabTitleBarcode { get; set; }
    }
}

// Namespaces the plugin imports that hold nothing it uses: one marker type keeps each importable.
namespace Resto.Front.Api.Data.Device { public static class StandInNamespaceMarkerDevice { } }
namespace Resto.Front.Api.Data.Terminal { public static class StandInNamespaceMarkerTerminal { } }
namespace Resto.Front.Api.Data.View.Actions { public static class StandInNamespaceMarkerViewActions { } }
namespace Resto.Front.Api.Events { public static class StandInNamespaceMarkerEvents { } }
namespace Resto.Front.Api.Events.SalesData { public static class StandInNamespaceMarkerSalesData { } }
namespace Resto.Front.Api.Extensions { public static class StandInNamespaceMarkerExtensions { } }
namespace Resto.Front.Api.Nomenclature { public static class StandInNamespaceMarkerNomenclature { } }
namespace Resto.Front.Api.Plugins { public static class StandInNamespaceMarkerPlugins { } }
