/*
 * Checks what a start leaves behind: the two menu buttons, the order button, the payment system
 * and the success notice. It also checks that a wrong pin, an unknown flexible discount or an
 * empty payment id shows its error or logs the candidates without stopping the start.
 */
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void StartRegistersButtonsAndPaymentSystemAndNotifies()
    {
        using var till = new Till();
        Assert.True(till.Shown("NOTIFICATION", "Bindl плагин успешно запущен!"));
        Assert.Equal(new[] { "Bindl: Настройки", "Bindl Plugin: Получить обновления по заказам" }, till.Terminal.MenuButtons.Select(b => b.Caption));
        Assert.Equal("Bindl", Assert.Single(till.Terminal.OrderButtons).Caption);
        Assert.True(till.Terminal.PaymentSystems.ContainsKey("Bindl Payment API"));
        Assert.Contains("Is Main Cash Desk: True", till.Log);
    }

    [Fact]
    public void WrongPinShowsErrorAndStartGoesOn()
    {
        using var till = new Till(config => config["Pin"] = "9999");
        Assert.True(till.Shown("ERROR", "Проверьте корректность пинкода"));
        Assert.True(till.Shown("NOTIFICATION", "Bindl плагин успешно запущен!"));
    }

    [Fact]
    public void WrongDiscountIdLogsTheCandidates()
    {
        using var till = new Till(config => config["FlexibleDiscountId"] = Guid.NewGuid().ToString());
        Assert.Contains("Discounts with flexible sum", till.Log);
        // Only discounts with a flexible sum are listed as candidates, so the employee discount is
        // left out.
        Assert.Contains("99999999-0000-0000-0000-000000000001 Name: Bindl скидка", till.Log);
        Assert.DoesNotContain("Скидка сотрудника", till.Log);
    }

    [Theory]
    [InlineData("ExternalPaymentId")]
    [InlineData("ExternalBonusPaymentId")]
    [InlineData("BonusPaymentId")]
    public void EmptyPaymentIdShowsIncorrectConfigFile(string setting)
    {
        // An all-empty id counts as unset and cannot resolve a payment type.
        using var till = new Till(config => config[setting] = Guid.Empty.ToString());
        Assert.True(till.Shown("ERROR", "Конфигурационный файл плагина заполнен некорректно"));
    }

    [Fact]
    public void ExecuteIsLogged()
    {
        using var till = new Till();
        Assert.Contains("Bindl_Execute", till.Log);
    }
}
