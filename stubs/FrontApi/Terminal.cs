// Stand-in of the POS host: an in-memory terminal implementing the host services the plugin calls,
// plus the cashier's actions the start program (stubs/PosHost) and the tests drive. Messages and
// popups are printed to the console; dialogs read their answer from Console.In.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using Resto.Front.Api;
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
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontApiStandIn
{
    /// <summary>
    /// Cashier actions and plugin calls change the in-memory orders, mostly under the shared Sync
    /// lock, then push the change through the matching Subject so that plugin subscribers react;
    /// every Print both writes to the console and is kept in Messages. Raise catches any exception
    /// a subscriber throws and prints it, so a failing handler never stops the cashier action.
    /// OpenPaymentScreen instead calls OnNext directly and takes an OperationCanceledException as
    /// the plugin refusing the navigation. SubmitChanges applies an edit session under Sync, then
    /// raises OrderChanged for each order Apply returns. Buttons and payment systems stay
    /// registered until the returned IDisposable is disposed.
    /// </summary>
    public record Button<T>(string Caption, Action<T> Callback);

    public class HostContext : IReceiptPrinter, IPointOfSale, IPaymentDataContext, INavigatingToPaymentScreenOperationContext
    {
    }

    public class Terminal : IOperationService, INotifications, IIntegration
    {
        internal static readonly object Sync = new();

        private readonly List<Order> _orders = new();
        private readonly List<Client> _clients = new();
        private readonly Dictionary<string, IPaymentProcessor> _paymentSystems = new();
        private readonly HostContext _context = new();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Subject<(IOrder, IOperationService, IViewManager)> _serviceChequePrinted = new();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionOpening = new();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new();
        private readonly Subject<VoidValue> _stopListChanged = new();
        private int _lastNumber;

        public TerminalData Data { get; }
        public string DataFolder { get; }
        public ViewManager View { get; }
        public FileLog Log { get; }
        public List<Button<(IOrder, IOperationService, IViewManager)>> OrderButtons { get; } = new();
        public List<Button<(IViewManager, IReceiptPrinter)>> MenuButtons { get; } = new();
        public List<(string Kind, string Text)> Messages { get; } = new();

        public Terminal(TerminalData data, string dataFolder)
        {
            Data = data;
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            View = new ViewManager(this);
            Log = new FileLog(Path.Combine(DataFolder, "logs", "plugin.log"));
        }

        /// <summary>Sets up PluginContext so that a plugin loaded next talks to this terminal.</summary>
        public void Install() => PluginContext.Initialize(Log, this, this, this, () => Print("HOST", "the plugin asked the host to shut it down"));

        public void Print(string kind, string text)
        {
            lock (Messages) Messages.Add((kind, text));
            Console.WriteLine($"[{kind}] {text}");
        }

        public IReadOnlyList<Order> Orders
        {
            get { lock (Sync) return _orders.ToList(); }
        }

        public IReadOnlyDictionary<string, IPaymentProcessor> PaymentSystems => _paymentSystems;

        public ICredentials Cashier => new Credentials(Data.Users.First());

        internal int NextNumber() => ++_lastNumber;

        internal Order AddOrder(Order order, IEnumerable<ITable> tables)
        {
            order.TableList.AddRange(tables);
            order.OrderType ??= Data.OrderTypes.First(t => t.OrderServiceType == OrderServiceTypes.Common && t.IsDefaultForServiceType);
            _orders.Add(order);
            return order;
        }

        private void Change(IOrder order, Action<Order> change)
        {
            lock (Sync) change((Order)order);
            Raise(_orderChanged, new EntityChangedEventArgs<IOrder>(order));
        }

        private void Raise<T>(Subject<T> subject, T value)
        {
            try
            {
                subject.OnNext(value);
            }
            catch (Exception e)
            {
                Print("HOST", $"a plugin handler failed: {e.Message}");
            }
        }

        private static void Check(ICredentials credentials)
        {
            if (credentials == null)
                throw new AuthenticationException("The operation needs credentials.");
        }

        private static string Digits(string phone) => new(phone.Where(char.IsDigit).ToArray());

        // ---- notifications ----
        public IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill => _beforeOrderBill;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<(IOrder, IOperationService, IViewManager)> ServiceChequePrinted => _serviceChequePrinted;
        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionOpening => _cafeSessionOpening;
        public IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;
        public IObservable<VoidValue> StopListProductsRemainingAmountsChanged => _stopListChanged;

        // ---- integration ----
        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(DataFolder, "storage")).FullName;
        public string GetConfigsDirectoryPath() => Directory.CreateDirectory(Path.Combine(DataFolder, "configs")).FullName;

        // ---- operations ----
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback) => AddButton(OrderButtons, caption, callback);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback) => AddButton(MenuButtons, caption, callback);

        private static IDisposable AddButton<T>(List<Button<T>> buttons, string caption, Action<T> callback)
        {
            var button = new Button<T>(caption, callback);
            lock (buttons) buttons.Add(button);
            return Disposable.Create(() => { lock (buttons) buttons.Remove(button); });
        }

        public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null) => Print("ERROR", $"{sender}: {message}");
        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null) => Print("NOTIFICATION", $"{sender}: {message}");
        public void AddWarningMessage(string message, string sender, TimeSpan? timeout = null) => Print("WARNING", $"{sender}: {message}");

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Data.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("No user has this PIN.");
            return new Credentials(user);
        }

        public IUser GetCurrentUser() => Data.Users.First();

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o =>
            {
                o.Clients.Add(client);
                o.GuestList.Add(new Guest { Name = client.Name, Client = client });
            });
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o =>
            {
                o.Clients.Remove(client);
                o.GuestList.RemoveAll(g => g.Client == client);
            });
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o => o.ExternalData[key] = value);
        }

        public string? TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (Sync) return ((Order)order).ExternalData.GetValueOrDefault(key);
        }

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o =>
            {
                if (o.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Order {o.Number} has no bill.");
                o.Status = OrderStatus.New;
                o.BillTime = null;
            });
        }

        public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o => ((PaymentItem)paymentItem).Sum = sum);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            Change(order, o => o.PaymentList.Remove((PaymentItem)paymentItem));
        }

        public IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string? cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            Check(credentials);
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber, PhoneList = phones.Select(p => new ClientPhone(p.PhoneValue)).ToList() };
            lock (Sync) _clients.Add(client);
            return client;
        }

        public IClient? TryGetClientByPhone(string phone, ICredentials credentials)
        {
            Check(credentials);
            lock (Sync) return _clients.FirstOrDefault(c => c.PhoneList.Any(p => Digits(p.Value) == Digits(phone)));
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmitResult SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Check(credentials);
            List<Order> touched;
            lock (Sync) touched = ((EditSession)editSession).Apply();
            touched.ForEach(o => Raise(_orderChanged, new EntityChangedEventArgs<IOrder>(o)));
            return new SubmitResult();
        }

        public IOrder? TryGetOrderById(Guid id)
        {
            lock (Sync) return _orders.FirstOrDefault(o => o.Id == id);
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new KeyNotFoundException($"Order {id} not found.");

        public IReadOnlyList<IOrder> GetOrders(bool onlyOpened = false, bool onlyThisTerminal = false)
        {
            lock (Sync) return _orders.Where(o => !onlyOpened || o.Status is OrderStatus.New or OrderStatus.Bill).ToList();
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Data.PaymentTypes;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            Data.PaymentTypes.Where(p => p.IsEnabled && p.PaymentSystemKey == paymentSystemKey).ToList();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isDefault, FiscalPaymentTypeGroup fiscalGroup)
        {
            lock (_paymentSystems)
            {
                if (_paymentSystems.ContainsKey(paymentProcessor.PaymentSystemKey))
                    throw new InvalidOperationException($"Payment system '{paymentProcessor.PaymentSystemKey}' is already registered.");
                _paymentSystems[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            }
            Print("HOST", $"payment system '{paymentProcessor.PaymentSystemName}' registered");
            return Disposable.Create(() => { lock (_paymentSystems) _paymentSystems.Remove(paymentProcessor.PaymentSystemKey); });
        }

        public IDiscountType? TryGetDiscountTypeById(Guid id) => Data.DiscountTypes.FirstOrDefault(d => d.Id == id);
        public IDiscountType GetDiscountTypeById(Guid id) => TryGetDiscountTypeById(id) ?? throw new KeyNotFoundException($"Discount type {id} not found.");
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => Data.DiscountTypes;
        public IReadOnlyList<IProduct> GetActiveProducts() => Data.Products;
        public IProduct? TryGetProductById(Guid id) => Data.Products.FirstOrDefault(p => p.Id == id);
        public IProductGroup? TryGetProductGroupById(Guid id) => Data.ProductGroups.FirstOrDefault(g => g.Id == id);
        public IEnumerable<IRemovalType> GetActiveRemovalTypes() => Data.RemovalTypes;
        public IEnumerable<IGroupModifier> GetCommonGroupModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory) => ((Template)template).CommonGroupModifiers;
        public IEnumerable<ISimpleModifier> GetCommonSimpleModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory) => ((Template)template).CommonSimpleModifiers;
        public IEnumerable<IGroupModifier> GetSplittableGroupModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory) => ((Template)template).SplittableGroupModifiers;
        public IEnumerable<ISimpleModifier> GetSplittableSimpleModifiers(ICompoundItemTemplate template, IPriceCategory priceCategory) => ((Template)template).SplittableSimpleModifiers;
        public IFrontDeliverySettings GetFrontDeliverySettings() => Data.DeliverySettings;
        public ITerminalsGroup GetHostTerminalsGroup() => Data.TerminalGroup;
        public IReadOnlyList<IOrderType> GetOrderTypes() => Data.OrderTypes;
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Data.Sections;
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) =>
            Data.Sections.Where(s => s.TerminalsGroup.Id == terminalsGroup.Id).ToList();
        public bool IsAllCafeSessionsOpen() => Data.CafeSessionOpen;
        public IEnumerable<IStreet> SearchStreets(string text, SearchType searchType, StreetFields fields, Guid? cityId) =>
            Data.Streets.Where(s => s.Name.Contains(text)).ToList();

        public IReadOnlyDictionary<IStopListProductKey, decimal> GetStopListProductsRemainingAmounts()
        {
            lock (Sync) return Data.StopList.ToDictionary(e => (IStopListProductKey)new StopListKey(TryGetProductById(e.Key)!), e => e.Value);
        }

        // ---- cashier's actions ----
        public Order NewOrder(int tableNumber)
        {
            var table = Data.Sections.Where(s => s.TerminalsGroup == Data.TerminalGroup).SelectMany(s => s.Tables).FirstOrDefault(t => t.Number == tableNumber)
                ?? throw new ArgumentException($"No table {tableNumber} in this terminal group.");
            var session = CreateEditSession();
            var stub = session.CreateOrder(new[] { table }, null, false, GetCurrentUser());
            session.AddOrderGuest("Гость 1", stub);
            return (Order)SubmitChanges(session, Cashier).Get(stub);
        }

        public void AddProduct(Order order, IProduct product, decimal amount)
        {
            var session = CreateEditSession();
            session.AddOrderProductItem(amount, product, order, order.GuestList.First());
            SubmitChanges(session, Cashier);
        }

        public void PrintBill(Order order)
        {
            Raise(_beforeOrderBill, ((IOrder)order, GetCurrentUser(), (IOperationService)this, (IViewManager)View));
            Change(order, o =>
            {
                o.Status = OrderStatus.Bill;
                o.BillTime ??= DateTime.Now;
            });
            Print("HOST", $"bill of order {order.Number} printed: {order.ResultSum:0.00}");
        }

        public bool OpenPaymentScreen(Order order)
        {
            try
            {
                _navigatingToPaymentScreen.OnNext((order, _context, this, View, _context));
            }
            catch (OperationCanceledException)
            {
                Print("HOST", $"navigation to the payment screen of order {order.Number} was cancelled by the plugin");
                return false;
            }
            Print("HOST", $"payment screen of order {order.Number} opened");
            return true;
        }

        /// <summary>The registered processor of the payment system the type belongs to, if any.</summary>
        private IPaymentProcessor? ProcessorOf(PaymentType type)
        {
            lock (_paymentSystems)
                return type.PaymentSystemKey != null && _paymentSystems.TryGetValue(type.PaymentSystemKey, out var processor) ? processor : null;
        }

        public PaymentItem AddPayment(Order order, PaymentType type, decimal sum)
        {
            var payment = new PaymentItem { Type = type, Sum = sum, Status = PaymentStatus.Incoming };
            lock (Sync) order.PaymentList.Add(payment);
            var processor = ProcessorOf(type);
            processor?.OnPaymentAdded(order, payment, GetCurrentUser(), this, _context, View, _context);
            Raise(_orderChanged, new EntityChangedEventArgs<IOrder>(order));
            return payment;
        }

        public void Refund(Order? order, PaymentType type, decimal sum)
        {
            var processor = ProcessorOf(type);
            if (processor == null)
                Print("HOST", $"refund of {sum:0.00} by '{type.Name}' done by the host itself");
            else if (order == null)
                processor.ReturnPaymentWithoutOrder(sum, null, type.Id, _context, GetCurrentUser(), _context, View);
            else
                processor.ReturnPayment(sum, order.Id, type.Id, Guid.NewGuid(), _context, GetCurrentUser(), _context, View, _context);
        }

        public bool CloseOrder(Order order)
        {
            var paid = order.Payments.Sum(p => p.Sum);
            if (paid < order.ResultSum)
            {
                Print("HOST", $"order {order.Number} is not paid in full: {paid:0.00} of {order.ResultSum:0.00}");
                return false;
            }
            Change(order, o =>
            {
                o.Status = OrderStatus.Closed;
                o.PaymentList.ForEach(p => p.Status = PaymentStatus.Closed);
            });
            Print("HOST", $"order {order.Number} closed");
            return true;
        }

        /// <summary>The order is announced as Deleted, then leaves the terminal.</summary>
        public void DeleteOrder(Order order)
        {
            Change(order, o => o.Status = OrderStatus.Deleted);
            lock (Sync) _orders.Remove(order);
            Print("HOST", $"order {order.Number} deleted");
        }

        public void PrintServiceCheque(Order order)
        {
            Change(order, o => o.ItemList.Where(i => !i.Deleted && i.PrintTime == null).ToList().ForEach(i =>
            {
                i.PrintTime = DateTime.Now;
                i.Status = OrderItemStatus.Printed;
            }));
            Raise(_serviceChequePrinted, ((IOrder)order, (IOperationService)this, (IViewManager)View));
            Print("HOST", $"service cheque of order {order.Number} printed");
        }

        public void CloseDelivery(DeliveryOrder order)
        {
            Change(order, o => ((DeliveryOrder)o).DeliveryStatus = DeliveryStatus.Closed);
            Print("HOST", $"delivery {order.Number} closed");
        }

        public void OpenCafeSession()
        {
            Data.CafeSessionOpen = true;
            Raise(_cafeSessionOpening, ((IReceiptPrinter)_context, (IViewManager)View));
            Print("HOST", "cafe session opened");
        }

        /// <summary>Sets the remaining amount of a product, or takes it off the stop list with null.</summary>
        public void SetStopListAmount(IProduct product, decimal? amount)
        {
            lock (Sync)
            {
                if (amount == null)
                    Data.StopList.Remove(product.Id);
                else
                    Data.StopList[product.Id] = amount.Value;
            }
            Raise(_stopListChanged, new VoidValue());
        }

        public string Describe(Order order)
        {
            lock (Sync)
            {
                var text = new StringBuilder($"Order {order.Number} ({order.Id}) {order.Status}, table {string.Join(",", order.TableList.Select(t => t.Number))}, type {((OrderType)order.OrderType).Name}");
                text.Append(order.BillTime == null ? "\n" : $", bill {order.BillTime:HH:mm:ss}\n");
                if (order is DeliveryOrder d)
                    text.AppendLine($"  delivery {d.DeliveryStatus}: {d.Address.AdditionalInfo}, house {d.Address.House}, flat {d.Address.Flat}, phone {d.Phone}, client {d.Client.Name}");
                text.AppendLine($"  guests: {string.Join("; ", order.GuestList.Select(g => g.Name))}");
                text.AppendLine($"  clients: {string.Join("; ", order.Clients.Select(c => c.Name))}");
                foreach (var item in order.ItemList)
                {
                    var name = item is ProductItem p ? p.Product.Name : $"{((CompoundItem)item).Primary?.Product.Name} (compound)";
                    text.AppendLine($"  {(item.Deleted ? "deleted " : "")}{name} x{item.Amount} = {item.Sum:0.00}, after discount {item.ResultSum:0.00} [{item.Status}]{(item.Comment == null ? "" : " // " + item.Comment)}");
                    var modifiers = item.Modifiers.Concat((item as CompoundItem)?.Primary?.Modifiers ?? new List<ModifierItem>());
                    foreach (var m in modifiers)
                        text.AppendLine($"      + {m.Product.Name} x{m.Amount} = {m.ResultSum:0.00}");
                }
                foreach (var discount in order.AppliedDiscounts)
                    text.AppendLine($"  discount {discount.Discount.DiscountType.Name}: {discount.DiscountSum:0.00}");
                text.AppendLine($"  full sum {order.FullSum:0.00}, result sum {order.ResultSum:0.00}");
                foreach (var payment in order.PaymentList)
                    text.AppendLine($"  payment {payment.Type.Name}: {payment.Sum:0.00} ({payment.Status}{(payment.IsPrepay ? ", prepay" : "")})");
                foreach (var data in order.ExternalData)
                    text.AppendLine($"  external data {data.Key}: {data.Value}");
                return text.ToString().TrimEnd();
            }
        }
    }

    /// <summary>Popups are printed; dialogs print their choices and read the cashier's answer.</summary>
    public class ViewManager : IViewManager
    {
        private readonly Terminal _terminal;

        public ViewManager(Terminal terminal) => _terminal = terminal;

        public void ShowErrorPopup(string message) => _terminal.Print("POPUP ERROR", message);
        public void ShowOkPopup(string title, string message) => _terminal.Print("POPUP", $"{title}: {message}");
        public void ShowClosePopup(string title, string message) => _terminal.Print("POPUP", $"{title}: {message}");

        /// <summary>Returns the chosen index, or -1 when the chooser is closed (empty answer).</summary>
        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            _terminal.Print("CHOOSER", $"{title}: " + string.Join(", ", items.Select((item, i) => $"{i}) {item}")) + " (empty: close)");
            return int.TryParse(Console.In.ReadLine(), out var choice) ? choice : -1;
        }

        /// <summary>Takes "phone NUMBER" or "barcode CODE"; an empty answer cancels the dialog.</summary>
        public InputDialogResult? ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            var modes = (settings.EnablePhone ? "phone NUMBER | " : "") + (settings.EnableBarcode ? "barcode CODE | " : "");
            _terminal.Print("DIALOG", $"{title}: {message} ({modes}empty: cancel)");
            var answer = (Console.In.ReadLine() ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (answer.Length < 2)
                return null;
            if (settings.EnablePhone && answer[0] == "phone")
                return new PhoneInputDialogResult(answer[1]);
            return settings.EnableBarcode && answer[0] == "barcode" ? new BarcodeInputDialogResult(answer[1]) : null;
        }
    }

    /// <summary>The plugin log: one line an entry, appended to a file in the host's data folder.</summary>
    public class FileLog : ILog
    {
        public string Path { get; }

        public FileLog(string path) => Path = path;

        private void Write(string level, string message)
        {
            lock (this)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");
    }
}
