/*
 * Exercises the loyalty flow one till at a time: order commands typed into a fresh `Till`, guest
 * check-in by phone or card, the balance notice, the card discount applied at the bill, the
 * payment screen guard and bonus payments. Every test reads the result back from the till's
 * orders, its shown messages and the card data stored on the order. Order item 1 is the 450 pizza
 * and item 3 the 150 lemonade, so most of the sums below are built from those two prices.
 */
using Xunit;

namespace Tests;

/// <summary>Check-in, balance, discount at the bill, payment screen guard and bonus payment.</summary>
public class LoyaltyTests
{
    [Fact]
    public void CheckInByPhoneThenByCardLinksTheGuestOnce()
    {
        using var till = new Till();
        till.Do("new 1");
        // The strings after the command are its inputs in turn: the order's button, choice 0, then
        // the phone. In this class choice 0 links a guest and choice 1 shows a balance.
        till.Do("button 1", "0", "phone +79001110001");
        var client = Assert.Single(till.Order(1).Clients);
        till.Do("button 1", "0", "barcode 1001");

        // The same instance proves that the card scan found the guest already linked by phone and
        // added no second client.
        Assert.Same(client, Assert.Single(till.Order(1).Clients));
        Assert.Equal(new[] { "Гость 1", "Иван Петров" }, till.Order(1).GuestList.Select(g => g.Name));
        Assert.True(till.Shown("NOTIFICATION", "Гость привязан Иван Петров"));
        // Card data is stored on the order by the check-in: card 1001 carries a 10% discount and
        // marks the order as not coming from the app.
        var card = till.CardData(1)!;
        Assert.Equal("1001", (string)card["cardNumber"]!);
        Assert.Equal(10m, (decimal)card["discountPercent"]!);
        Assert.False((bool)card["isBindlOrder"]!);
    }

    [Fact]
    public void UnknownPhoneUnknownCardAndCancelLinkNothing()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("button 1", "0", "phone 79990000000");
        till.Do("button 1", "0", "barcode 5555");
        // Empty answers cancel the dialog at each level, and none of the three attempts may leave
        // card data or a client behind.
        till.Do("button 1", "0", "");
        till.Do("button 1", "");

        Assert.True(till.Shown("POPUP", "Номер телефона не найден"));
        Assert.True(till.Shown("POPUP", "Карта не зарегистрирована в системе"));
        Assert.Null(till.CardData(1));
        Assert.Empty(till.Order(1).Clients);
    }

    [Theory]
    [InlineData("1002", "Bindl: Мария Соколова. Баланс бонусов: 500. Процент кэшбека: 5%")]
    [InlineData("1003", "Bindl: Олег Смирнов. Баланс бонусов: 300. Процент скидки: 5%. Процент кэшбека: 3%")]
    [InlineData("1001", "Bindl: Иван Петров. Процент скидки: 10%.")]
    [InlineData("1004", "Bindl: Анна Кузнецова")]
    public void BalanceIsShownByCardType(string card, string notification)
    {
        using var till = new Till();
        till.Do("new 1");
        // Choice 1 only shows the balance line, whose parts depend on what the card carries:
        // bonuses, a discount percent, a cashback percent, or none of them.
        till.Do("button 1", "1", "barcode " + card);
        Assert.True(till.Shown("NOTIFICATION", notification));
    }

    [Fact]
    public void UnregisteredCardShowsPopup()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("button 1", "1", "barcode 7777");
        Assert.True(till.Shown("POPUP", "Карта не зарегистрирована в системе"));
    }

    [Theory]
    [InlineData("1001", 75, "10%")]
    [InlineData("1003", 37.5, "5%")]
    public void DiscountCardGetsTheServiceDiscountAtTheBill(string card, decimal discount, string percent)
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1");
        till.Do("add 1 3 2");
        till.Do("button 1", "0", "barcode " + card);
        till.Do("bill 1");

        var order = till.Order(1);
        // Order 1 is 450 + 2 × 150 = 750. Card 1001 gives 10%, so 75 off and a 675 total; card
        // 1003 gives 5%, so 37.5 off and 712.5. The item sums must add up to the same total.
        Assert.Equal(750m - discount, order.ResultSum);
        Assert.Equal(discount, order.AppliedDiscounts.Single().DiscountSum);
        Assert.Equal(750m - discount, order.ItemList.Sum(i => i.ResultSum));
        Assert.True(till.Shown("NOTIFICATION", $"На заказ 1 назначена скидка в размере {percent}"));
    }

    [Fact]
    public void ServiceOrderDiscountIsRecomputedAtTheBillAndSent()
    {
        using var till = new Till();
        // The app order for phone 79001110001 belongs to the 10% card. Adding two lemonades brings
        // it to 750, so the bill must recompute the discount to 75 and send that to the service
        // order too.
        var id = till.AppOrder("Иван", "79001110001", 3, false, (Till.Pizza, 1, 450));
        till.Do("menu 2");
        till.Do("add 1 3 2");
        till.Do("bill 1");
        Assert.Equal(75m, till.Order(1).AppliedDiscounts.Single().DiscountSum);
        Assert.Equal(75m, (decimal)till.ServiceOrder(id)["discountSum"]!);
    }

    [Fact]
    public void BonusCardLeavesOrderAndBilledOrderIsRefused()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1");
        till.Do("button 1", "0", "barcode 1002");
        till.Do("bill 1");
        // Card 1002 only collects bonuses, so the bill adds no discount and the pizza stays at
        // 450.
        Assert.Equal(450m, till.Order(1).ResultSum);
        Assert.Empty(till.Order(1).DiscountList);

        // A second bill on an order that is already billed is refused until its precheck is
        // cancelled.
        till.Do("bill 1");
        Assert.True(till.Shown("POPUP ERROR", "Для изменения заказа необходимо отменить пречек"));
    }

    [Fact]
    public void AppOrderWithNoItemsLeftIsBilledWithoutError()
    {
        using var till = new Till();
        var id = till.AppOrder("Иван", "79001110001", 4, false, (Till.Lemonade, 1, 150));
        till.Do("menu 2");
        // The service empties the order's items. The next poll leaves a POS order with nothing to
        // discount, and billing it must still give a 0 discount without the discount error.
        till.Admin("admin/updates", new { idServer = id, items = Array.Empty<object>() });
        till.Do("menu 2");
        till.Do("bill 1");

        Assert.Equal(0m, till.Order(1).AppliedDiscounts.Single().DiscountSum);
        Assert.False(till.Shown("ERROR", "Не удалось проверить и добавить скидку"));
    }

    [Fact]
    public void CardOrderOpensThePaymentScreenOnlyAfterTheBill()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1");
        // Without a card the payment screen opens at once. After a card is linked it stays closed
        // until the bill is printed.
        Assert.True(till.Terminal.OpenPaymentScreen(till.Order(1)));
        till.Do("button 1", "0", "barcode 1001");

        Assert.False(till.Terminal.OpenPaymentScreen(till.Order(1)));
        Assert.True(till.Shown("POPUP", "Необходимо распечатать пречек перед переходом на экран оплаты"));
        till.Do("bill 1");
        Assert.True(till.Terminal.OpenPaymentScreen(till.Order(1)));
    }

    [Fact]
    public void BonusPaymentIsCappedAtTheAllowedBonuses()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1 2");
        till.Do("button 1", "0", "barcode 1002");
        // Two pizzas make 900, and card 1002 holds 500 bonuses. The 2000 request is cut to 500,
        // and the later 100 is taken as asked.
        till.Do("pay 1 2 2000");
        till.Do("pay 1 2 100");

        Assert.Equal(new[] { 500m, 100m }, till.Order(1).PaymentList.Select(p => p.Sum));
        Assert.True(till.Shown("NOTIFICATION", "Бонусы доступные к списанию для текущего заказа: 500"));
    }

    [Fact]
    public void BonusPaymentRules()
    {
        using var till = new Till();
        till.Do("new 1");
        till.Do("add 1 1");
        // A bonus payment needs a linked guest, so with no card nothing is added.
        till.Do("pay 1 2 100");
        Assert.Empty(till.Order(1).PaymentList);
        Assert.True(till.Shown("POPUP ERROR", "Гость в заказе не найден"));

        till.Do("button 1", "0", "barcode 1001");
        till.Do("pay 1 2 100");
        Assert.Equal(100m, Assert.Single(till.Order(1).PaymentList).Sum);

        // A bonus refund with an order only tells the cashier to return the points by hand.
        // Without an order it is refused.
        till.Do("refund 1 2 100");
        Assert.True(till.Shown("POPUP", "Bindl баллы необходимо вернуть вручную"));
        till.Do("refund 2 100");
        Assert.True(till.Shown("POPUP ERROR", "Return payment without order not supported!"));

        // With the service stopped, the bonus payment fails and the earlier 100 stays the only
        // payment.
        till.StopService();
        till.Do("pay 1 2 50");
        Assert.Equal(100m, Assert.Single(till.Order(1).PaymentList).Sum);
        Assert.True(till.Shown("POPUP ERROR", "Ошибка, при попытке добавить тип оплаты"));
    }
}
