// Stand-in of the POS host's front end: sets up the in-memory terminal, loads the plugin through the
// loader stand-in and carries out the cashier's typed commands.
using System.Globalization;
using FrontApiStandIn;
using Get.Front.BindlPlugin.Helpers;

namespace PosHost;

public class Host
{
    public const string Help = """
        help                              this list
        orders | products | paytypes      list orders, products (with menu and stop list), payment types
        new <table>                       new order on a table
        add <order> <product> [amount]    add a product (number from 'products')
        show <order>                      items, modifiers, guests, discounts, sums, payments, external data
        button <order> [n]                press the n-th order-screen button (default 1)
        menu [n]                          list the plugins-menu buttons, or press the n-th
        bill <order> | cancelbill <order> print the bill, cancel the bill
        payscreen <order>                 open the payment screen
        pay <order> <paytype> <sum>       add a payment (type number from 'paytypes')
        refund [order] <paytype> <sum>    refund a payment, of an order or without one
        close <order> | delete <order>    close or delete the order
        cheque <order>                    print a service cheque
        closedelivery <order>             close a delivery
        session                           open the cafe session
        stoplist <product> <amount|off>   set a product's remaining amount, or take it off the stop list
        config {json}                     push loader config values, e.g. config {"FullLog": true}
        reboot | quit                     reboot the plugin, or unload it and exit
        """;

    public Terminal Terminal { get; }
    public Loader Loader { get; }
    public string ConfigPath => Path.Combine(Terminal.GetConfigsDirectoryPath(), SettingsHelper.PluginName + ".Config.json");

    private Host(Terminal terminal, Loader loader)
    {
        Terminal = terminal;
        Loader = loader;
    }

    /// <summary>Sets up the terminal, copies the sample plugin config when there is none, and loads the plugin.</summary>
    public static Host Start(string dataFolder, string terminalFile, string pluginPath, string? sampleConfig)
    {
        var terminal = new Terminal(TerminalData.Load(terminalFile), dataFolder);
        terminal.Install();
        SettingsHelper.PluginName = "Bindl";
        var host = new Host(terminal, new Loader(pluginPath));
        if (sampleConfig != null && !File.Exists(host.ConfigPath))
            File.Copy(sampleConfig, host.ConfigPath);
        Console.WriteLine($"[HOST] data folder {terminal.DataFolder}; plugin log {terminal.Log.Path}; plugin config {host.ConfigPath}");
        host.Loader.Load();
        return host;
    }

    /// <summary>Carries out one command; false after quit.</summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;
        try
        {
            Run(words[0], words.Skip(1).ToArray(), line.Trim());
        }
        catch (QuitException)
        {
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[HOST] {e.Message} (type help)");
        }
        return true;
    }

    private void Run(string command, string[] a, string line)
    {
        var t = Terminal;
        switch (command)
        {
            case "help": Console.WriteLine(Help); break;
            case "orders": t.Orders.ToList().ForEach(o => Console.WriteLine($"{o.Number}. {o.Status} table {o.TableList.First().Number}, {o.ResultSum:0.00}{(o is DeliveryOrder ? ", delivery" : "")}")); break;
            case "products":
                for (var i = 0; i < t.Data.Products.Count; i++)
                {
                    var p = t.Data.Products[i];
                    var stop = t.Data.StopList.TryGetValue(p.Id, out var left) ? $", stop list {left}" : "";
                    Console.WriteLine($"{i + 1}. {p.Name} {p.Price:0.00}{(p.Menu.Count == 0 ? ", not in the menu" : "")}{(p.Template != null ? ", compound" : "")}{stop}");
                }
                break;
            case "paytypes":
                for (var i = 0; i < t.Data.PaymentTypes.Count; i++)
                    Console.WriteLine($"{i + 1}. {t.Data.PaymentTypes[i].Name}{(t.Data.PaymentTypes[i].PaymentSystemKey is { } key ? $" ({key})" : "")}");
                break;
            case "new": Console.WriteLine($"[HOST] order {t.NewOrder(int.Parse(a[0])).Number} created"); break;
            case "add": t.AddProduct(Order(a[0]), t.Data.Products[int.Parse(a[1]) - 1], a.Length > 2 ? Sum(a[2]) : 1); break;
            case "show": Console.WriteLine(t.Describe(Order(a[0]))); break;
            case "button":
                var order = Order(a[0]);
                t.OrderButtons[a.Length > 1 ? int.Parse(a[1]) - 1 : 0].Callback((order, t, t.View));
                break;
            case "menu":
                if (a.Length == 0)
                    for (var i = 0; i < t.MenuButtons.Count; i++)
                        Console.WriteLine($"{i + 1}. {t.MenuButtons[i].Caption}");
                else
                    t.MenuButtons[int.Parse(a[0]) - 1].Callback((t.View, new HostContext()));
                break;
            case "bill": t.PrintBill(Order(a[0])); break;
            case "cancelbill": t.CancelBill(Order(a[0]), t.Cashier); break;
            case "payscreen": t.OpenPaymentScreen(Order(a[0])); break;
            case "pay": t.AddPayment(Order(a[0]), PayType(a[1]), Sum(a[2])); break;
            case "refund": t.Refund(a.Length > 2 ? Order(a[0]) : null, PayType(a[^2]), Sum(a[^1])); break;
            case "close": t.CloseOrder(Order(a[0])); break;
            case "delete": t.DeleteOrder(Order(a[0])); break;
            case "cheque": t.PrintServiceCheque(Order(a[0])); break;
            case "closedelivery": t.CloseDelivery((DeliveryOrder)Order(a[0])); break;
            case "session": t.OpenCafeSession(); break;
            case "stoplist": t.SetStopListAmount(t.Data.Products[int.Parse(a[0]) - 1], a[1] == "off" ? null : Sum(a[1])); break;
            case "config": Loader.PushConfig(line.Substring("config".Length)); break;
            case "reboot": Loader.Reboot(); break;
            case "quit":
                Loader.Instance?.Dispose();
                throw new QuitException();
            default: throw new ArgumentException($"unknown command '{command}'");
        }
    }

    private Order Order(string number) => Terminal.Orders.FirstOrDefault(o => o.Number == int.Parse(number)) ?? throw new ArgumentException($"no order {number}");

    private PaymentType PayType(string number) => Terminal.Data.PaymentTypes[int.Parse(number) - 1];

    private static decimal Sum(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

    private class QuitException : Exception
    {
    }
}
