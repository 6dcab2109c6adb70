/*
 * Checks the stop list and nomenclature sent to the service. Reports from the service's state are
 * turned into (product, allowed, amount) tuples in the order sent. Menu items 1 to 4 are pizza,
 * salad, lemonade and the half-and-half pizza.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>Stop list and nomenclature sent to the service.</summary>
public class StopListTests
{
    private static List<(string Product, bool Allowed, decimal Amount)> Report(Till till, int index) =>
        till.State()["stopListReports"]![index]!.AsArray().Select(e => ((string)e!["productId"]!, (bool)e["allowedForSale"]!, (decimal)e["amount"]!)).ToList();

    private static int Reports(Till till) => till.State()["stopListReports"]!.AsArray().Count;

    [Fact]
    public void StopListGoesOutWhenTheCafeSessionOpens()
    {
        using var till = new Till();
        // No stop list goes out before the cafe session opens.
        Assert.Equal(0, Reports(till));
        till.Do("session");
        // The first report covers only stop-listed products: the salad is blocked and the lemonade
        // is allowed with 5 left.
        Assert.Equal(new[] { (Till.Salad, false, 0m), (Till.Lemonade, true, 5m) }, Report(till, 0));
    }

    [Fact]
    public void StopListChangesFollowTheObserverRules()
    {
        using var till = new Till(sessionOpen: true);
        Assert.Equal(1, Reports(till));
        till.Do("stoplist 3 1");
        // Each later change sends only the product it touched.
        Assert.Equal(new[] { (Till.Lemonade, true, 1m) }, Report(till, 1));
        till.Do("stoplist 1 0");
        Assert.Equal(new[] { (Till.Pizza, false, 0m) }, Report(till, 2));
        till.Do("stoplist 4 5");
        // This change sends nothing, so the count stays at three.
        Assert.Equal(3, Reports(till));
        till.Do("stoplist 2 off");
        // Taking the salad off the stop list reports it allowed with amount 0.
        Assert.Equal(new[] { (Till.Salad, true, 0m) }, Report(till, 3));
        till.Do("stoplist 4 7");
        Assert.Equal(new[] { (Till.HalfPizza, true, 7m) }, Report(till, 4));
    }

    [Fact]
    public void MenuProductsGoOutWithNotifications()
    {
        using var till = new Till(sessionOpen: true);
        Till.WaitFor(() => till.Shown("NOTIFICATION", "Номенклатура успешно отправлена в Bindl."));
        Assert.True(till.Shown("WARNING", "Началась отправка номенклатуры в Bindl"));
        var sent = till.State()["nomenclature"]!.AsArray().Select(p => (string)p!["id"]!);
        // Every menu product is sent, in the order the terminal lists them.
        Assert.Equal(new[] { Till.Pizza, Till.Salad, Till.Lemonade, Till.HalfPizza }, sent);
    }

    [Fact]
    public void NoMenuProductShowsError()
    {
        using var till = new Till(sessionOpen: true, terminal: data =>
        {
            foreach (var product in data["products"]!.AsArray())
                product!["menu"] = new JsonArray();
        });
        Till.WaitFor(() => till.Shown("ERROR", "Не найдена номенклатура для отправки в Bindl"));
        // With every product's menu cleared there is nothing to send, so the error shows and the
        // service gets no nomenclature.
        Assert.Empty(till.State()["nomenclature"]!.AsArray());
    }
}
