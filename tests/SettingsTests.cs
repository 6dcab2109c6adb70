/*
 * Covers the settings editor reached through `menu 1` and the config push the loader sends as
 * `config {...}`. Each test checks the saved config file read by `File`, the log, and the messages
 * shown. Edits must rebuild only what they affect: the HTTP client for the request settings and
 * the single timer whose period changed. An editor failure or an unresolved payment type must show
 * its error.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>The settings editor and the loader's config push.</summary>
public class SettingsTests
{
    private static JsonNode File(Till till) => JsonNode.Parse(System.IO.File.ReadAllText(till.Host.ConfigPath))!;

    [Fact]
    public void EditedSettingsAreSavedAndRebuildTheClientAndTimers()
    {
        using var till = new Till(config => config["FullLog"] = "True", sessionOpen: true);
        // Waits for the first order poll to end so that the edit below happens between polls.
        Till.WaitFor(() => till.Log.Contains("Stop UpdateOrders"));
        till.AppOrder("Мария", "79001110002", 3, false, (Till.Lemonade, 1, 150));
        var endpoint = (string)File(till)["Endpoint"]!;
        // The answers set two timeouts, keep the same endpoint, and the empty answer closes the
        // editor.
        till.Do("menu 1", "RequestsTimeout=20", "UpdateOrdersTimeout=30", "Endpoint=" + endpoint, "");

        Assert.Equal(20, (int)File(till)["RequestsTimeout"]!);
        Assert.Equal(30, (int)File(till)["UpdateOrdersTimeout"]!);
        Assert.Contains($"HttpClient settings updated. Uri {endpoint}. TimeOut 00:00:20.", till.Log);
        // The app order placed before the edit must still reach the till after the timers are
        // rebuilt.
        Till.WaitFor(() => till.Terminal.Orders.Count == 1, 5);
        Assert.False(till.Shown("ERROR", "Конфигурационный файл плагина заполнен некорректно"));
    }

    [Fact]
    public void WrongTokenIsNoDataAndANewOneReachesTheOrderCalls()
    {
        // A wrong token does not stop the start. After the new token is saved, the next poll must
        // fetch the app order with it.
        using var till = new Till(config => config["ApiToken"] = "old-token");
        Assert.True(till.Shown("NOTIFICATION", "Bindl плагин успешно запущен!"));
        till.AppOrder("Мария", "79001110002", 3, false, (Till.Lemonade, 1, 150));
        till.Do("menu 1", "ApiToken=standin-token-7f3a", "");
        till.Do("menu 2");
        Assert.Single(till.Terminal.Orders);
    }

    [Fact]
    public void NomenclatureTimeoutReArmsOnlyItsTimer()
    {
        using var till = new Till(sessionOpen: true);
        Till.WaitFor(() => till.Shown("NOTIFICATION", "Номенклатура успешно отправлена"));
        till.Do("menu 1", "SendNomenclatureTimeout=7", "");
        Till.WaitFor(() => till.Terminal.Messages.Count(m => m.Text.Contains("Номенклатура успешно отправлена")) == 2);
        // Changing only the nomenclature period re-arms that timer, which sends a second time, and
        // leaves the HTTP client alone.
        Assert.DoesNotContain("HttpClient settings updated", till.Log);
    }

    [Fact]
    public void UnresolvedPaymentTypeShowsIncorrectConfigFile()
    {
        using var till = new Till();
        var unknown = Guid.NewGuid().ToString();
        till.Do("menu 1", "ExternalPaymentId=" + unknown, "");
        Assert.Equal(unknown, (string)File(till)["ExternalPaymentId"]!);
        Assert.True(till.Shown("ERROR", "Конфигурационный файл плагина заполнен некорректно"));
    }

    [Fact]
    public void EditedBonusPaymentIdResolvesItsPaymentType()
    {
        using var till = new Till(config => config["BonusPaymentId"] = Guid.NewGuid().ToString());
        till.Do("menu 1", "BonusPaymentId=88888888-0000-0000-0000-000000000002", "");
        Assert.False(till.Shown("ERROR", "Конфигурационный файл плагина заполнен некорректно"));
    }

    [Fact]
    public void EditorFailureShowsSettingsOpenEditError()
    {
        using var till = new Till();
        // Removing the config folder makes saving fail, which must show the editor error instead
        // of crashing.
        Directory.Delete(Path.GetDirectoryName(till.Host.ConfigPath)!, true);
        till.Do("menu 1", "FullLog=True", "");
        Assert.True(till.Shown("POPUP ERROR", "Не удалось открыть настройки плагина."));
    }

    [Fact]
    public void PushedValuesAreWrittenAndHandedInAgainAtReboot()
    {
        using var till = new Till();
        till.Do("config {\"FullLog\": true, \"RequestsTimeout\": 45, \"Unknown\": 1}");
        Assert.Equal("True", (string)File(till)["FullLog"]!);
        Assert.Equal(45, (int)File(till)["RequestsTimeout"]!);
        // Known keys are written in the file's own format, so `FullLog` becomes the string "True",
        // and unknown keys are dropped.
        Assert.Null(File(till)["Unknown"]);
        till.Do("menu 2");
        Assert.Contains("[BindlApiClient] - Request body", till.Log);

        var local = File(till);
        local["RequestsTimeout"] = 30;
        System.IO.File.WriteAllText(till.Host.ConfigPath, local.ToJsonString());
        till.Do("reboot");
        // A local edit to the file is overwritten at reboot by the pushed values, which are handed
        // in again.
        Assert.Equal(45, (int)File(till)["RequestsTimeout"]!);
        Assert.Contains("Timeout Requests: 45", till.Log);
    }
}
