// Test helper: a till as the start program builds it (host stand-in, loader, real plugin) against a
// fresh loyalty stand-in on a free port, in a temporary data folder.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using FrontApiStandIn;
using Microsoft.AspNetCore.Builder;
using PosHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class Till : IDisposable
{
    public const string Pizza = "44444444-0000-0000-0000-000000000001", Salad = "44444444-0000-0000-0000-000000000002",
        Lemonade = "44444444-0000-0000-0000-000000000003", HalfPizza = "44444444-0000-0000-0000-000000000004", Cake = "44444444-0000-0000-0000-000000000005";

    private static readonly string Here = AppContext.BaseDirectory;
    private readonly WebApplication _service;
    private readonly HttpClient _http;

    public Host Host { get; }
    public Terminal Terminal => Host.Terminal;
    public string DataFolder { get; }

    /// <summary>
    /// The sample terminal and plugin config, with the endpoint at the test's service; the cafe
    /// session starts closed unless asked, so no timer runs behind the test.
    /// </summary>
    public Till(Action<JsonObject>? config = null, bool sessionOpen = false, Action<JsonObject>? terminal = null)
    {
        _service = LoyaltyServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        _service.StartAsync().GetAwaiter().GetResult();
        var url = _service.Urls.First() + "/";
        _http = new HttpClient { BaseAddress = new Uri(url) };

        DataFolder = Directory.CreateTempSubdirectory("till").FullName;
        var terminalData = JsonNode.Parse(File.ReadAllText(Path.Combine(Here, "terminal.json")))!.AsObject();
        terminalData["cafeSessionOpen"] = sessionOpen;
        terminal?.Invoke(terminalData);
        var terminalFile = Path.Combine(DataFolder, "terminal.json");
        File.WriteAllText(terminalFile, terminalData.ToJsonString());

        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Here, "Bindl.Config.json")))!.AsObject();
        settings["Endpoint"] = url;
        settings["UpdateOrdersTimeout"] = 3600;
        config?.Invoke(settings);
        Directory.CreateDirectory(Path.Combine(DataFolder, "configs"));
        File.WriteAllText(Path.Combine(DataFolder, "configs", "Bindl.Config.json"), settings.ToJsonString());

        Host = Host.Start(DataFolder, terminalFile, Loader.DefaultPluginPath, null);
    }

    /// <summary>Runs cashier commands; answers for the plugin's dialogs are read from <paramref name="answers"/>.</summary>
    public void Do(string command, params string[] answers)
    {
        Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
        Host.Execute(command);
    }

    public Order Order(int number) => Terminal.Orders.First(o => o.Number == number);

    public bool Shown(string kind, string text)
    {
        lock (Terminal.Messages) return Terminal.Messages.Any(m => m.Kind == kind && m.Text.Contains(text));
    }

    public string Log => File.ReadAllText(Terminal.Log.Path);

    /// <summary>The card data the plugin stored in the order's external data.</summary>
    public JsonNode? CardData(int order) =>
        Order(order).ExternalData.TryGetValue("Bindl card_number", out var json) ? JsonNode.Parse(json) : null;

    /// <summary>Places an app order in the service: items are (product, amount, price).</summary>
    public int AppOrder(string? name, string phone, object place, bool paid, params (string Product, int Amount, int Price)[] items)
    {
        var order = new JsonObject
        {
            ["customer"] = new JsonObject { ["name"] = name, ["phone"] = phone },
            ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject { ["productId"] = i.Product, ["amount"] = i.Amount, ["price"] = i.Price }).ToArray()),
            ["paid"] = paid
        };
        order[place is int ? "table" : "address"] = JsonSerializer.SerializeToNode(place);
        return (int)Admin("admin/orders", order)["idServer"]!;
    }

    /// <summary>The service's copy of an order.</summary>
    public JsonNode ServiceOrder(int idServer) => State()["orders"]!.AsArray().First(o => (int)o!["idServer"]! == idServer)!;

    public JsonNode State() => _http.GetFromJsonAsync<JsonNode>("admin/state").GetAwaiter().GetResult()!;

    public JsonNode Admin(string path, object body) =>
        _http.PostAsJsonAsync(path, body).GetAwaiter().GetResult().Content.ReadFromJsonAsync<JsonNode>().GetAwaiter().GetResult()!;

    public void StopService() => _service.StopAsync().GetAwaiter().GetResult();

    /// <summary>Waits for something the plugin does on a timer thread.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until)
                throw new TimeoutException("The plugin did not get there in time.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Host.Execute("quit");
        _service.StopAsync().GetAwaiter().GetResult();
        _http.Dispose();
        try
        {
            Directory.Delete(DataFolder, true);
        }
        catch (IOException)
        {
        }
    }
}
