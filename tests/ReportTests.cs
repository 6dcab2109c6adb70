/*
 * Checks what reaches the service as POS orders change: a service copy made for a card order that
 * follows later edits and deletion, the final state after payment, the anonymous report for orders
 * without a card, and acceptance on the service cheque. It also covers silence on a secondary cash
 * desk and the reconciliation a reboot does once the desk becomes main. Changes sent too soon
 * after the previous send are held back, so several tests sleep past `Window` before editing
 * again.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>Order reports to the service: updates, closed orders, service cheque, start reconciliation.</summary>
public class ReportTests
{
    /// <summary>
    /// 5.5 s, just past the 5 s window after a send.
    /// </summary>
    private const int Window = 5500;

    private static JsonArray Orders(Till till) => till.State()["orders"]!.AsArray();

    /// <summary>Order 1 with card 1001, changed after the check-in's 5 s window so the service holds it.</summary>
    private static Till CardOrderKnownToTheService()
    {
        var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1");
        till.Do("button 1", "0", "barcode 1001");
        Thread.Sleep(Window);
        till.Do("add 1 3");
        return till;
    }

    [Fact]
    public void CardOrderGetsAServiceOrderThatFollowsItsChanges()
    {
        // After the window, the lemonade added to the pizza is sent as the service copy: same id
        // as the POS order, customer 101, two items.
        using var till = CardOrderKnownToTheService();
        var created = Assert.Single(Orders(till))!;
        Assert.Equal(till.Order(1).Id.ToString(), (string)created["id"]!);
        Assert.Equal(101, (int)created["customer"]!["id"]!);
        Assert.Equal(2, created["items"]!.AsArray().Count);

        Thread.Sleep(Window);
        till.Do("add 1 2");
        // A change made after a new window reaches the service and grows the copy to three items.
        Assert.Equal(3, Orders(till)[0]!["items"]!.AsArray().Count);

        till.Do("add 1 4");
        // This change comes right after the previous send, inside the window, so the service copy
        // still has three items.
        Assert.Equal(3, Orders(till)[0]!["items"]!.AsArray().Count);
        till.Do("delete 1");
        // Deletion is always sent, even inside the window.
        Assert.Equal("CANCELED", (string)Orders(till)[0]!["status"]!);
    }

    [Fact]
    public void CardOrderBilledAfterItsServiceOrderExistsKeepsOneServiceOrder()
    {
        using var till = CardOrderKnownToTheService();
        till.Do("bill 1");
        till.Do("pay 1 1 540");
        till.Do("close 1");

        // Bill and payment update the service order that already exists instead of making a second
        // one. The discount is 10% of 450 + 150 = 600, which is 60, and 540 is the amount left to
        // pay.
        var order = Assert.Single(Orders(till))!;
        Assert.Equal(1001, (int)order["idServer"]!);
        Assert.Equal("FINISHED", (string)order["status"]!);
        Assert.Equal(60m, (decimal)order["discountSum"]!);
    }

    [Fact]
    public void NothingIsSentFromASecondaryCashDesk()
    {
        using var till = new Till(config => config["IsMainCashDesk"] = "False");
        till.Do("new 1");
        till.Do("add 1 3");
        till.Do("button 1", "0", "barcode 1001");
        till.Do("pay 1 1 150");
        till.Do("close 1");

        // A secondary desk registers no payment system and sends no orders and no payment reports,
        // even for a card order that is closed.
        Assert.Empty(till.Terminal.PaymentSystems);
        Assert.Empty(Orders(till));
        Assert.Empty(till.State()["paymentReports"]!.AsArray());
    }

    [Fact]
    public void ClosedCardOrderIsReportedAndOtherOrdersGoAnonymous()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1 2");
        till.Do("button 1", "0", "barcode 1002");
        till.Do("pay 1 2 600");
        till.Do("pay 1 1 400");
        till.Do("close 1");

        // The bonus request of 600 is capped at the 500 balance, and 400 is paid in money, so the
        // 900 order reports 500 bonuses used.
        var report = Assert.Single(till.State()["paymentReports"]!.AsArray())!;
        Assert.Equal("bonus", (string)report["kind"]!);
        Assert.Equal(900m, (decimal)report["sum"]!);
        Assert.Equal(500m, (decimal)report["bonusesUsed"]!);
        Assert.Equal("Пицца Маргарита", (string)report["products"]![0]!["title"]!);
        // The balance of 20 matches a 5% cashback on the 400 paid in money after the whole 500 was
        // spent.
        Assert.Equal(20, (int)till.State()["cards"]![1]!["loyalty"]!["bonuses_all"]!);
        Assert.Equal("FINISHED", (string)Assert.Single(Orders(till))!["status"]!);

        till.Do("new 2");
        till.Do("add 2 3");
        till.Do("pay 2 1 150");
        till.Do("close 2");
        // An order closed without a card still goes to the service, under the anonymous guest
        // name.
        var anonymous = Orders(till).Single(o => (string)o!["id"]! == till.Order(2).Id.ToString())!;
        Assert.Equal("Анонимный гость", (string)anonymous["customer"]!["name"]!);
        Assert.Equal("FINISHED", (string)anonymous["status"]!);
    }

    [Fact]
    public void ServiceChequeAcceptsACreatedServiceOrder()
    {
        using var till = new Till();
        var id = till.AppOrder("Мария", "79001110002", 3, false, (Till.Lemonade, 2, 150));
        till.Do("menu 2");
        till.Do("cheque 1");

        // Printing the service cheque stamps the items and moves the service order from created to
        // accepted.
        Assert.NotNull(till.Order(1).ItemList[0].PrintTime);
        Assert.Equal("ACCEPTED", (string)till.ServiceOrder(id)["status"]!);
    }

    [Fact]
    public void RebootReportsFinalStatesAndQueuesChangedOrders()
    {
        // As a secondary desk the plugin sends nothing, so the deletion, the added item and the
        // closed delivery wait until the config push makes this desk main and the reboot runs.
        using var till = new Till(config => config["IsMainCashDesk"] = "False");
        var deleted = till.AppOrder("Мария", "79001110002", 3, false, (Till.Pizza, 1, 450));
        var changed = till.AppOrder("Мария", "79001110002", 4, false, (Till.Pizza, 1, 450));
        var delivery = till.AppOrder("Олег", "79001110003", new { address = "ул. Ленина, 5", house = "5", flat = "12" }, false, (Till.Lemonade, 3, 150));
        var finished = till.AppOrder("Олег", "79001110003", new { address = "ул. Ленина, 7", house = "7", flat = "1" }, false, (Till.Lemonade, 1, 150));
        till.Do("menu 2");
        till.Do("delete 1");
        till.Do("add 2 3");
        till.Do("closedelivery 3");
        Assert.Equal("CREATED", (string)till.ServiceOrder(deleted)["status"]!);

        till.Do("config {\"IsMainCashDesk\": true}");
        till.Do("reboot");
        // The reboot sends only final states: the deleted order as cancelled and the closed
        // delivery as finished. The edited order keeps its one item on the service until the next
        // poll.
        Assert.Equal("CANCELED", (string)till.ServiceOrder(deleted)["status"]!);
        Assert.Equal("FINISHED", (string)till.ServiceOrder(delivery)["status"]!);
        Assert.Single(till.ServiceOrder(changed)["items"]!.AsArray());

        till.Do("menu 2");
        // The poll after the reboot sends the held change, and the service order reaches two
        // items.
        Assert.Equal(2, till.ServiceOrder(changed)["items"]!.AsArray().Count);
        Assert.True(till.Shown("WARNING", "Заказ 2 был обновлен."));

        // A finished order is no longer listed by the service: its record is dropped, nothing is sent.
        till.Do("closedelivery 4");
        Assert.Equal("FINISHED", (string)till.ServiceOrder(finished)["status"]!);
        var received = till.State()["receivedOrders"]!.AsArray().Count;
        till.Do("reboot");
        Assert.Equal(received, till.State()["receivedOrders"]!.AsArray().Count);
    }
}
