/*
 * Drives app orders from the service into the till with the update poll (`menu 2`). It checks how
 * they become table or delivery orders with guests, modifiers, payments and discounts, and how
 * changes made on the service later reach those orders. Each `AppOrder` call returns the order's
 * server id, and `ServiceOrder(id)` reads the service's record back, so the tests can compare both
 * sides. `Admin("admin/updates", ...)` queues a service-side change, which the next poll applies.
 */
using System.Text.Json.Nodes;
using FrontApiStandIn;
using Xunit;

namespace Tests;

/// <summary>App orders that become POS orders, and service-side changes.</summary>
public class ServiceOrderTests
{
    [Fact]
    public void AppOrdersBecomeTableAndDeliveryOrders()
    {
        using var till = new Till();
        // The `true` argument marks the order as paid online. It is the only paid one here, so
        // only order 1 gets the payment and the online-paid notice.
        var table = till.AppOrder("Мария", "79001110002", 3, true, (Till.Pizza, 1, 450), (Till.Salad, 2, 320));
        var compound = till.AppOrder("Иван", "79001110001", 9, false, (Till.HalfPizza, 1, 600));
        var delivery = till.AppOrder("Олег", "79001110003", new { address = "ул. Ленина, 5", house = "5", flat = "12" }, false, (Till.Lemonade, 3, 150));
        till.Do("menu 2");

        var order = till.Order(1);
        Assert.Equal(3, order.TableList.Single().Number);
        // The app guest comes first, named with the table asked for, followed by the linked card
        // holder.
        Assert.Equal(new[] { "Мария (Стол №3)", "Мария Соколова" }, order.GuestList.Select(g => g.Name));
        var pizza = (ProductItem)order.ItemList[0];
        Assert.Equal("Соус томатный", Assert.Single(pizza.Modifiers).Product.Name);
        Assert.Equal("Пармезан", Assert.Single(order.ItemList[1].Modifiers).Product.Name);
        // The online payment covers the full order: 450 + 2 × 320 = 1090.
        Assert.Equal(1090m, Assert.Single(order.PaymentList).Sum);
        Assert.Equal(table, (int)till.CardData(1)!["idServer"]!);
        Assert.Equal(order.Id.ToString(), (string)till.ServiceOrder(table)["id"]!);
        Assert.True(till.Shown("NOTIFICATION", "Номер заказа 1. Заказ оплачен онлайн"));
        Assert.False(till.Shown("NOTIFICATION", "Номер заказа 2. Заказ оплачен онлайн"));

        var half = till.Order(2);
        // The compound order lands on table 1 although its guest name keeps the table 9 that the
        // app asked for.
        Assert.Equal(1, half.TableList.Single().Number);
        Assert.Equal("Иван (Стол №9)", half.GuestList[0].Name);
        Assert.Equal("Сырный бортик", Assert.Single(Assert.IsType<CompoundItem>(Assert.Single(half.ItemList)).Modifiers).Product.Name);
        // The 10% card of phone 79001110001 gives 60 off the 600 half-and-half pizza.
        Assert.Equal(60m, half.AppliedDiscounts.Single().DiscountSum);

        var courier = Assert.IsType<DeliveryOrder>(till.Order(3));
        Assert.Equal("ул. Ленина, 5", courier.Address.AdditionalInfo);
        Assert.Equal("Олег Смирнов", courier.Client.Name);
        Assert.Equal(courier.Id.ToString(), (string)till.ServiceOrder(delivery)["id"]!);

        till.Do("menu 2");
        // A second poll creates no duplicates of the three orders.
        Assert.Equal(3, till.Terminal.Orders.Count);
    }

    [Fact]
    public void OrdersWithUnknownProductsOrNoNameAreNotCreated()
    {
        using var till = new Till();
        // Each order is rejected for a different reason: the cake, a product id unknown to the
        // menu, and a missing client name. None of the three may become a POS order.
        till.AppOrder("Анна", "79001110004", 2, false, (Till.Cake, 1, 1200));
        till.AppOrder("Анна", "79001110004", 2, false, (Guid.NewGuid().ToString(), 1, 100));
        till.AppOrder(null, "79001110004", 2, false, (Till.Lemonade, 1, 150));
        till.Do("menu 2");

        Assert.Empty(till.Terminal.Orders);
        Assert.True(till.Shown("ERROR", "Не удалось создать заказ в зале от Bindl!"));
        Assert.True(till.Shown("ERROR", "не будет создан, так как не указано имя клиента"));
        Assert.Contains("1 products not found for Bindl order", till.Log);
    }

    [Fact]
    public void RequiredModifiersReachEachMinimum()
    {
        // Extra terminal data: a modifier group with a minimum of 2 added to the pizza, and simple
        // modifiers with minimums replacing the salad's own.
        const string extras = "33333333-0000-0000-0000-000000000002", parmesan = "44444444-0000-0000-0000-000000000013", crust = "44444444-0000-0000-0000-000000000014";
        using var till = new Till(terminal: t =>
        {
            t["productGroups"]!.AsArray().Add(new JsonObject { ["id"] = extras, ["name"] = "Добавки" });
            t["products"]![0]!["groupModifiers"]!.AsArray().Add(JsonNode.Parse($$"""{ "groupId": "{{extras}}", "minimumAmount": 2, "maximumAmount": 2, "items": [ { "productId": "{{parmesan}}", "defaultAmount": 1, "minimumAmount": 0, "maximumAmount": 2 } ] }"""));
            t["products"]![1]!["simpleModifiers"] = JsonNode.Parse($$"""[ { "productId": "{{parmesan}}", "defaultAmount": 0, "minimumAmount": 1, "maximumAmount": 3 }, { "productId": "{{crust}}", "defaultAmount": 0, "minimumAmount": 2, "maximumAmount": 2 } ]""");
        });
        till.AppOrder("Мария", "79001110002", 3, false, (Till.Pizza, 1, 450), (Till.Salad, 1, 320));
        till.Do("menu 2");

        var items = till.Order(1).ItemList;
        // The pizza's group needs 2 and parmesan is its only choice with a default of 1, so
        // parmesan is raised to 2, within its maximum of 2. The sauce is unchanged.
        Assert.Equal(new[] { ("Соус томатный", 1m), ("Пармезан", 2m) }, items[0].Modifiers.Select(m => (m.Product.Name, m.Amount)));
        // Simple modifiers start at 0 by default and are raised to their minimums: parmesan to 1
        // and the crust to 2.
        Assert.Equal(new[] { ("Пармезан", 1m), ("Сырный бортик", 2m) }, items[1].Modifiers.Select(m => (m.Product.Name, m.Amount)));
    }

    [Fact]
    public void ServiceChangesReachPosOrders()
    {
        using var till = new Till();
        var changed = till.AppOrder("Мария", "79001110002", 3, false, (Till.Pizza, 1, 450), (Till.Lemonade, 2, 150));
        var canceled = till.AppOrder("Мария", "79001110002", 4, false, (Till.Lemonade, 1, 150));
        var gone = till.AppOrder("Мария", "79001110002", 5, false, (Till.Lemonade, 1, 150));
        var paid = till.AppOrder("Мария", "79001110002", 2, false, (Till.Lemonade, 1, 150));
        till.Do("menu 2");
        // Order 2 is billed and order 3 deleted before the service changes arrive, so the cancel
        // and the reopened status meet orders in those states.
        till.Do("bill 2");
        till.Do("delete 3");

        var pizza = till.ServiceOrder(changed)["items"]![0]!.DeepClone();
        pizza["amount"] = 2;
        till.Admin("admin/updates", new JsonObject { ["idServer"] = changed, ["items"] = new JsonArray(pizza, new JsonObject { ["productId"] = Till.Salad, ["amount"] = 1, ["price"] = 320 }) });
        till.Admin("admin/updates", new { idServer = canceled, status = "CANCELED" });
        till.Admin("admin/updates", new { idServer = gone, status = "CREATED" });
        till.Admin("admin/updates", new { idServer = paid, payStatus = "PAID_BY_CLIENT" });
        till.Do("menu 2");

        var live = till.Order(1).ItemList.Where(i => !i.Deleted).Cast<ProductItem>().ToList();
        // The lemonade line is gone, the pizza now counts 2 and the salad is added. The service
        // copy is sent back with the same two lines, and the cashier gets a warning.
        Assert.Equal(new[] { ("Салат Цезарь", 1m), ("Пицца Маргарита", 2m) }, live.Select(i => (i.Product.Name, i.Amount)));
        Assert.Equal(2, till.ServiceOrder(changed)["items"]!.AsArray().Count);
        Assert.True(till.Shown("WARNING", "Заказ 1 был обновлен."));

        // Cancellation on the service undoes the bill and marks the guest name, so the cashier
        // sees it on the order.
        Assert.Null(till.Order(2).BillTime);
        Assert.Equal("Мария (Стол №4)(ЗАКАЗ ОТМЕНЕН)", till.Order(2).GuestList[0].Name);
        Assert.True(till.Shown("WARNING", "ВНИМАНИЕ! Заказ 2 был отменен на стороне Bindl!"));

        // The service still listed order 3 as created while the POS order was deleted, so the
        // plugin answers with a cancel that carries `NotFoundOrder` in its external data.
        Assert.Equal("CANCELED", (string)till.ServiceOrder(gone)["status"]!);
        Assert.Equal("NotFoundOrder", (string)till.ServiceOrder(gone)["externalData"]![0]!["name"]!);

        // A paid status from the service adds the online payment type to the POS order.
        Assert.Equal("Bindl онлайн-оплата", Assert.Single(till.Order(4).PaymentList).Type.Name);
    }

    [Fact]
    public void QueuedChangesKeepApartOrdersWhoseDigitsMatch()
    {
        using var till = new Till();
        var first = till.AppOrder("Мария", "79001110002", 3, false, (Till.Lemonade, 1, 150));
        var second = till.AppOrder("Мария", "79001110002", 4, false, (Till.Lemonade, 1, 150));
        till.Do("menu 2");
        // The first change holds the second order's server id as a price.
        till.Admin("admin/updates", new JsonObject { ["idServer"] = first, ["items"] = new JsonArray(new JsonObject { ["productId"] = Till.Salad, ["amount"] = 1, ["price"] = second }) });
        till.Admin("admin/updates", new { idServer = second, status = "CANCELED" });
        till.Do("menu 2");

        // Each queued change is applied only to the order whose server id it names. A number in
        // another change's body must not send the cancellation to order 1.
        Assert.Equal("Салат Цезарь", till.Order(1).ItemList.Where(i => !i.Deleted).Cast<ProductItem>().Single().Product.Name);
        Assert.EndsWith("(ЗАКАЗ ОТМЕНЕН)", till.Order(2).GuestList[0].Name);
    }

    [Fact]
    public void ServiceChangeKeepsACompoundItem()
    {
        using var till = new Till();
        var id = till.AppOrder("Мария", "79001110002", 3, false, (Till.HalfPizza, 1, 600), (Till.Lemonade, 1, 150));
        till.Do("menu 2");
        var items = till.ServiceOrder(id)["items"]!.DeepClone().AsArray();
        items.Single(i => (string)i!["productId"]! == Till.Lemonade)!["amount"] = 2;
        till.Admin("admin/updates", new JsonObject { ["idServer"] = id, ["items"] = items });
        till.Do("menu 2");
        // Changing only the lemonade must leave the half-and-half pizza as one live compound item.
        Assert.Single(till.Order(1).ItemList, i => !i.Deleted && i is CompoundItem);
    }

    [Fact]
    public void ChangedOrderKeepsEachLineMatchedToItsPosItem()
    {
        using var till = new Till();
        var id = till.AppOrder("Мария", "79001110002", 3, false, (Till.Pizza, 1, 450), (Till.Lemonade, 2, 150));
        till.Do("menu 2");
        var lemonade = till.Order(1).ItemList[1].Id;
        var items = till.ServiceOrder(id)["items"]!.DeepClone().AsArray();
        // The changes: the first pizza goes to amount 2, a second pizza line is added, and a line
        // with an unknown product is added, which is skipped.
        items[0]!["amount"] = 2;
        items.Add(new JsonObject { ["productId"] = Till.Pizza, ["amount"] = 1, ["price"] = 450 });
        items.Add(new JsonObject { ["productId"] = Guid.NewGuid().ToString(), ["amount"] = 1, ["price"] = 100 });
        till.Admin("admin/updates", new JsonObject { ["idServer"] = id, ["items"] = items });
        till.Do("menu 2");

        var live = till.Order(1).ItemList.Where(i => !i.Deleted).Cast<ProductItem>().ToList();
        Assert.Equal(new[] { ("Лимонад", 2m), ("Пицца Маргарита", 1m), ("Пицца Маргарита", 2m) }, live.Select(i => (i.Product.Name, i.Amount)));
        // The unchanged lemonade keeps its POS item id, and the service copy lists exactly the ids
        // of the live POS items.
        Assert.Equal(lemonade, live[0].Id);
        Assert.Equal(live.Select(i => i.Id.ToString()).Order(), till.ServiceOrder(id)["items"]!.AsArray().Select(i => (string)i!["id"]!).Order());
    }
}
