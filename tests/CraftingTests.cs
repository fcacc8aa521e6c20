/*
 * Checks the belt recipe that the mod registers and the stats of the belt that a belted session
 * starts with, worn in the first inventory cell. Also checks that the mod writes its config file
 * with every default entry, and that a restart reads a value changed on disk.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace OdinsBelt.Tests;

public class CraftingTests
{
    [Fact]
    public void TheBeltIsCraftedFromItsRecipe()
    {
        using var session = Session.Belted();
        Assert.Contains("Odin’s Belt 0.2.5 loaded.", session.Log);
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "OdinsBelt");
        // The recipe needs the workbench at level 3 and makes one belt.
        Assert.Equal(("piece_workbench", 3, 1), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_amount));
        Assert.Equal(new[] { "LeatherScraps 10", "Bronze 7", "Chain 1", "Iron 2" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));
        var belt = Player.m_localPlayer.GetInventory().GetAllItems().Single();
        Assert.Equal((ItemDrop.ItemData.ItemType.Utility, null, 1, 1f, 1), (belt.m_shared.m_itemType, belt.m_shared.m_equipStatusEffect, belt.m_shared.m_maxStackSize, belt.m_shared.m_weight, belt.m_shared.m_maxQuality));
        Assert.Contains("0,0: Odin’s Belt x1 (equipped)", session.Show());
        // The session holds no materials, so crafting fails and the inventory still holds only the
        // belt.
        Assert.Contains("Missing materials", session.Do("craft OdinsBelt"));
        Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
    }

    [Fact]
    public void TheConfigFileHoldsTheEntriesAndItsValuesAreRead()
    {
        // This session is not disposed here; Restart takes over from it.
        var session = new Session();
        var file = File.ReadAllText("BepInEx/config/selbedor.odinsbelt.cfg");
        foreach (var entry in new[] { "[Server]", "Keep belt on death = true", "Keep belt on logout = true", "Wishbone slot = true", "Wisplight slot = true", "Megingjord slot = true",
            "Lantern slot = true", "Lantern brightness = 0.8", "Lantern range = 7", "Additional key prefabs = ", "[Client]", "Visible belt attachments = true", "[Appearance]", "Show attached item models = false" })
            Assert.Contains(entry, file);
        // Changes the lantern range on disk between the two runs, so the 10 read after Restart can
        // only come from the file.
        File.WriteAllText("BepInEx/config/selbedor.odinsbelt.cfg", file.Replace("Lantern range = 7", "Lantern range = 10"));
        using var again = session.Restart();
        Assert.Equal(10f, UtilityBelt.Plugin.LightRange.Value);
    }
}
