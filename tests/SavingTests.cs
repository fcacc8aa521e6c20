/*
 * Drives a belted session through text commands and checks which belt contents survive a restart,
 * a logout, a death, a failed write and loading from older save layouts. Restart disposes the host
 * and reopens the same folder, so anything that persists must have been written to disk or to the
 * character. The journal files in the client config folder carry belt changes that the character
 * save has not yet caught up with.
 */
using System;
using System.IO;
using System.Linq;
using UtilityBelt;
using Xunit;

namespace OdinsBelt.Tests;

public class SavingTests
{
    /// <summary>
    /// Polled by the journal test, which expects none while the character is fully saved and
    /// exactly one after a single unsaved change.
    /// </summary>
    static string[] Journals => Directory.GetFiles("BepInEx/config/OdinsBelt/client", "*.journal");

    [Fact]
    public void ARestartKeepsTheContents()
    {
        var session = Session.Belted("", "Wishbone", "CryptKey");
        // Logging out before the restart lets the character be saved with the belt in it.
        session.Do("store Wishbone 1", "store CryptKey 11", "logout");
        using var again = session.Restart();
        var shown = again.Do("open", "show");
        Assert.Contains("slot 1: Wishbone [ON]", shown);
        Assert.Contains("slot 11: CryptKey", shown);
    }

    [Fact]
    public void TheJournalBridgesTheTimeUntilTheCharacterIsSaved()
    {
        var session = Session.Belted("", "Wishbone");
        Game.instance.SavePlayerProfile(false);
        // Waits at most 100 × 10 ms, about one second, for the journals to be cleared after the
        // profile save.
        for (int wait = 0; wait < 100 && Journals.Length > 0; wait++) System.Threading.Thread.Sleep(10);
        Assert.Empty(Journals);
        session.Do("store Wishbone 1");
        // No logout follows, so after the restart the stored Wishbone can only come from this
        // journal.
        Assert.Single(Journals);
        using var again = session.Restart();
        var shown = again.Do("open", "show");
        Assert.Contains("slot 1: Wishbone [ON]", shown);
        // The Wishbone must be back in the belt and not also in the inventory.
        Assert.DoesNotContain("Wishbone x1", shown);
    }

    [Fact]
    public void LoggingOutLeavesTheContentsBehindWhenTheBeltIsNotKept()
    {
        var session = Session.Belted("[Server]\nKeep belt on logout = false\n", "Wishbone", "CryptKey");
        var shown = session.Do("store Wishbone 1", "store CryptKey 11", "logout");
        Assert.Contains("In the world: Wishbone x1 at 0, 31, 0", shown);
        Assert.Contains("In the world: Swamp key x1 at 0.15, 31, 0", shown);
        using var again = session.Restart();
        shown = again.Do("open", "show");
        Assert.Contains("slot 1: empty", shown);
        Assert.Contains("slot 11: empty", shown);
    }

    [Fact]
    public void DyingDropsTheContentsOnlyWhenTheBeltIsNotKept()
    {
        foreach (var keep in new[] { false, true })
        {
            // Interpolating a bool writes "False" or "True", so each pass gets its own config and
            // session.
            using var session = Session.Belted($"[Server]\nKeep belt on death = {keep}\n", "Wishbone");
            var shown = session.Do("store Wishbone 1", "die", "show");
            // The dropped-item line must appear exactly when the belt is not kept.
            Assert.Equal(!keep, shown.Contains("In the world: Wishbone x1 at 0, 31, 0"));
            Assert.Contains(keep ? "slot 1: Wishbone" : "slot 1: empty", session.Do("respawn", "open", "show"));
        }
    }

    [Fact]
    public void AFailedWriteLeavesBeltAndItemAsTheyWere()
    {
        using var session = Session.Belted("", "Wishbone");
        var belt = Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_equipped);
        // A directory at the path of the new belt file means that file cannot be written.
        Directory.CreateDirectory($"BepInEx/config/OdinsBelt/{ZNet.instance.GetWorldUID()}/items/{BeltNetwork.Identity(belt)}.belt.new");
        var shown = session.Do("wait 3", "store Wishbone 1", "show");
        Assert.Contains("Could not save belt. Please try again.", shown);
        Assert.Contains("slot 1: empty", shown);
        // After the refusal the Wishbone is still listed in the inventory and slot 1 stays empty.
        Assert.Contains("Wishbone x1", shown);
    }

    // A belt in the layout of an older version: version 1 has no slot switches and no equipped flag.
    static string OldBelt(int version, bool lanternOn, int activeSlots, params (string Prefab, int Slot)[] items)
    {
        // Slot numbers map to cells in an 8-wide grid, e.g. slot 11 becomes (3, 1).
        var inventory = new Inventory("Utility Belt", null, 8, 6);
        foreach (var (prefab, slot) in items)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            inventory.AddItem(item, new Vector2i(slot % 8, slot / 8));
        }
        var contents = new ZPackage(); inventory.Save(contents);
        var package = new ZPackage();
        package.Write(version); package.Write(3L); package.Write(lanternOn); package.Write(""); package.Write("");
        // Version 2 and later add the slot-switch bitmask, where bit n stands for slot n.
        if (version >= 2) package.Write(activeSlots);
        // Only version 3 carries the extra flag.
        if (version >= 3) package.Write(false);
        package.Write(Convert.ToBase64String(contents.GetArray()));
        return Convert.ToBase64String(package.GetArray());
    }

    [Fact]
    public void OldSavesLoadIntoTheCurrentLayout()
    {
        using var session = new Session();
        // The mask 2 | 16 = 18 sets bits 1 and 4, so slots 1 and 4 expect ON; 16 alone leaves
        // Wishbone OFF.
        var saves = new[]
        {
            OldBelt(1, false, 0, ("Wishbone", 1), ("Lantern", 4), ("CryptKey", 5)),
            OldBelt(2, true, 2 | 16, ("Wishbone", 1), ("Lantern", 4), ("CryptKey", 6)),
            OldBelt(3, true, 16, ("OdinsBelt", 0), ("Wishbone", 1), ("Lantern", 4)),
        };
        // The key saved in old slots 5 and 6 is expected in slots 11 and 12.
        var expected = new[] { "slot 1: Wishbone [ON]|slot 4: Lantern [OFF]|slot 11: CryptKey", "slot 1: Wishbone [ON]|slot 4: Lantern [ON]|slot 12: CryptKey", "slot 1: Wishbone [OFF]|slot 4: Lantern [ON]" };
        for (int i = 0; i < saves.Length; i++)
        {
            var belt = ObjectDB.instance.GetItemPrefab("OdinsBelt").GetComponent<ItemDrop>().m_itemData.Clone();
            // The old state rides on the unequipped belt item under its state key.
            belt.m_customData[BeltNetwork.ItemStateKey] = saves[i];
            Player.m_localPlayer.GetInventory().AddItem(belt);
            var shown = session.Do("open", "show");
            foreach (var line in expected[i].Split('|')) Assert.Contains(line, shown);
            session.Do("hide");
            // Taking the belt out again means each pass starts with only its own belt.
            Player.m_localPlayer.GetInventory().RemoveItem(belt);
        }
        // The belt that was stored inside the version 3 save has ended up in the inventory.
        Assert.Contains(": Odin’s Belt x1", session.Show());

        Player.m_localPlayer.m_customData[BeltNetwork.SaveKey] = OldBelt(2, true, 2, ("Wishbone", 1));
        // Exactly one item is left. Its own state is erased, so the contents must come from the
        // player-level save.
        var plain = Player.m_localPlayer.GetInventory().GetAllItems().Single();
        plain.m_customData.Remove(BeltNetwork.ItemStateKey);
        Assert.Contains("slot 1: Wishbone [ON]", session.Do("open", "show"));
    }
}
