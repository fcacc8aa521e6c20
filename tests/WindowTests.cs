/*
 * Drives the belt window with store, right-click, hover, take, drag, toggle and close commands and
 * checks the text it renders. It covers which slot each item lands on, how each item's ON/OFF
 * switch follows it, which items a slot refuses, and each way of closing the window.
 */
using Xunit;

namespace OdinsBelt.Tests;

public class WindowTests
{
    /// <summary>
    /// The message expected whenever a slot rejects an item.
    /// </summary>
    const string Refused = "That item cannot go in this slot.";

    [Fact]
    public void StoredItemsComeBackOnTheChosenCell()
    {
        using var session = Session.Belted("", "Wishbone", "Demister", "CryptKey");
        var window = session.Show();
        Assert.Contains("ODIN’S BELT\n  Equipped\n  UTILITY", window);
        Assert.Contains("Drag items in or out. Hover an item for details.", window);
        Assert.DoesNotContain("Synchronizing", window);
        // Right-clicking places Demister on slot 2 and the key on slot 11 without naming a slot.
        var shown = session.Do("store Wishbone 1", "rclick Demister", "rclick CryptKey", "show");
        Assert.Contains("slot 1: Wishbone [ON]", shown);
        Assert.Contains("slot 2: Demister [ON]", shown);
        Assert.Contains("slot 11: CryptKey", shown);
        Assert.DoesNotContain("Wishbone x1", shown);
        // The key's display name is "Swamp key".
        Assert.Contains("Swamp key — Keys work automatically while equipped.", session.Do("hover 11", "show"));
        Assert.Contains("Empty slot — Drag items here. Use ON/OFF to activate.", session.Do("hover 9", "show"));
        // take sends slot 1 to inventory cell 3,1, and drag with inv sends slot 2 to cell 4,2.
        // Demister is shown as Wisplight.
        shown = session.Do("take 1 3 1", "drag 2 inv 4 2", "show");
        Assert.Contains("3,1: Wishbone x1", shown);
        Assert.Contains("4,2: Wisplight x1", shown);
        Assert.Contains("slot 1: empty\n", shown);
        Assert.Contains("slot 2: empty\n", shown);
    }

    [Fact]
    public void MovingAndSwitchingKeepEachItemsSwitch()
    {
        using var session = Session.Belted("", "Wishbone", "Demister");
        // The Demister is switched off before the Wishbone moves from slot 1 to slot 5.
        session.Do("store Wishbone 1", "store Demister 2", "toggle 2", "drag 1 5");
        var shown = session.Show();
        Assert.Contains("slot 1: empty\n", shown);
        Assert.Contains("slot 5: Wishbone [ON]", shown);
        // Dropping onto the occupied slot 2 swaps the two items, and each keeps its own switch.
        shown = session.Do("drag 5 2", "show");
        Assert.Contains("slot 2: Wishbone [ON]", shown);
        Assert.Contains("slot 5: Demister [OFF]", shown);
    }

    [Fact]
    public void TheSwitchTurnsAUtilityOffAndOn()
    {
        using var session = Session.Belted("", "Wishbone");
        session.Do("store Wishbone 1");
        Assert.Contains("slot 1: Wishbone [OFF]", session.Do("toggle 1", "show"));
        Assert.Contains("slot 1: Wishbone [ON]", session.Do("toggle 1", "show"));
    }

    [Fact]
    public void ItemsThatDoNotFitTheSlotAreRefused()
    {
        var session = Session.Belted("", "Resin", "TrinketBronzeHealth", "CryptKey", "Wishbone");
        // Resin, a trinket, a key on slot 3 and a Wishbone on slot 12 are all refused.
        foreach (var store in new[] { "store Resin 1", "store TrinketBronzeHealth 2", "store CryptKey 3", "store Wishbone 12" })
        {
            var shown = session.Do(store, "show");
            Assert.Contains(Refused, shown);
            Assert.DoesNotContain("slot 1: Resin", shown);
        }
        Assert.Contains("Resin x1", session.Show());
        session.Do("store Wishbone 1", "logout");
        // Restarting with the Wishbone slot disabled keeps the stored Wishbone in slot 1, but OFF
        // and not clickable.
        using var switchedOff = session.Restart("[Server]\nWishbone slot = false\n");
        switchedOff.Do("give Wishbone", "open");
        var window = switchedOff.Do("store Wishbone 2", "show");
        // A newly given Wishbone is now refused in another slot.
        Assert.Contains(Refused, window);
        Assert.Contains("slot 1: Wishbone [OFF, not clickable]", window);
        Assert.Contains("Wishbone x1", window);
    }

    [Fact]
    public void TheWindowCloses()
    {
        using var session = Session.Belted("", "Wishbone");
        // Tries each way to close: close, esc, hide and right-clicking the belt.
        foreach (var close in new[] { "close", "esc", "hide", "rclick OdinsBelt" })
        {
            Assert.Contains("ODIN’S BELT", session.Do("open", "show"));
            Assert.Contains("Belt window: closed", session.Do(close, "show"));
        }
        // The last close unequipped the belt, so the window shows the equip hint while storing
        // still works.
        var unequipped = session.Do("open", "store Wishbone 1", "show");
        Assert.Contains("Right-click the belt in inventory to equip it.", unequipped);
        Assert.Contains("slot 1: Wishbone [ON]", unequipped);
    }
}
