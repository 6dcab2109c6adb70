/*
 * Reboots the plugin after both openings' order polls have ended and checks that it starts again
 * with one set of buttons and one payment system and no start error. Quitting must remove them all
 * and stop polling. A cancellation made on the service afterwards therefore stays queued and is
 * not applied.
 */
using Xunit;

namespace Tests;

/// <summary>Reboot and unload release what the plugin holds.</summary>
public class RebootTests
{
    [Fact]
    public void RebootStartsCleanAndQuitLeavesNothingRunning()
    {
        using var till = new Till(config => config["UpdateOrdersTimeout"] = 6, sessionOpen: true);
        till.Do("session");
        Thread.Sleep(6000); // the polls of both openings end before the reboot
        till.Do("reboot");
        Assert.True(till.Shown("WARNING", "Плагин Bindl перезагружается"));
        // Two menu buttons, one order button and one payment system are the same counts a single
        // start registers, so nothing is registered twice.
        Assert.Equal(2, till.Terminal.MenuButtons.Count);
        Assert.Single(till.Terminal.OrderButtons);
        Assert.Single(till.Terminal.PaymentSystems);
        Assert.False(till.Shown("ERROR", "Не удалось запустить"));

        till.Do("quit");
        Assert.Empty(till.Terminal.MenuButtons);
        Assert.Empty(till.Terminal.OrderButtons);
        Assert.Empty(till.Terminal.PaymentSystems);
        var id = till.AppOrder("Мария", "79001110002", 3, false, (Till.Lemonade, 1, 150));
        till.Admin("admin/updates", new { idServer = id, status = "CANCELED" });
        Thread.Sleep(7000);
        // After quit and more than one 6 s poll period, the cancellation is still waiting in the
        // service's queue, so no poll ran.
        Assert.Single(till.State()["queuedUpdates"]!.AsArray());
    }
}
