/*
 * Registers Odin's Belt as a workbench-crafted item once vanilla prefabs exist, cloned from the
 * "BeltStrength" prefab with a level 3 recipe of leather scraps, bronze, chain and iron. Add then
 * changes the clone into a plain utility item with no equip effect, a stack of one and no
 * durability, swaps its dropped model, turns off auto pickup and auto destroy, and loads an
 * embedded icon when one is present. Initialize and Shutdown only add and remove the Register
 * handler.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace UtilityBelt
{
    [SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Jotunn's item setup API is intentionally used here.")]
    public static class Items
    {
        public const string Belt = "OdinsBelt", Lantern = "Lantern";
        /// <summary>
        /// Belt and Lantern appear both as constants and in this list.
        /// </summary>
        public static readonly string[] UtilityPrefabs = { Belt, "Wishbone", "Demister", "BeltStrength", "Lantern" };

        public static void Initialize() => PrefabManager.OnVanillaPrefabsAvailable += Register;
        public static void Shutdown() => PrefabManager.OnVanillaPrefabsAvailable -= Register;

        static void Register()
        {
            Add(Belt, "BeltStrength", "Odin’s Belt", "Equip this utility belt normally. Hover over it in your inventory and press E to open its keyring and independent utility slots.", 3,
                new RequirementConfig("LeatherScraps", 10, 0, true), new RequirementConfig("Bronze", 7, 0, true),
                new RequirementConfig("Chain", 1, 0, true), new RequirementConfig("Iron", 2, 0, true));
            // Unsubscribes itself, so registration happens once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        static void Add(string prefab, string source, string name, string help, int level, params RequirementConfig[] resources)
        {
            var item = new CustomItem(prefab, source, new ItemConfig
            {
                Name = name,
                Description = help,
                CraftingStation = "piece_workbench",
                MinStationLevel = level,
                Amount = 1,
                Requirements = resources
            });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            // Clearing the equip status effect drops whatever effect the cloned belt had.
            data.m_equipStatusEffect = null;
            data.m_maxStackSize = 1;
            data.m_maxQuality = 1;
            data.m_useDurability = false;
            // The belt weighs 1; any other prefab passed to Add would weigh 2.
            data.m_weight = prefab == Belt ? 1f : 2f;
            RavenBeltModel.ReplaceDrop(item.ItemPrefab);
            item.ItemDrop.m_autoPickup = false;
            item.ItemDrop.m_autoDestroy = false;
            // If the resource is missing, the icon copied from the source prefab stays.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("OdinsBelt.Icon.png"))
            using (var buffer = new System.IO.MemoryStream())
            {
                if (stream != null)
                {
                    stream.CopyTo(buffer);
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    var icon = new Texture2D(2, 2);
                    var conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                    object? loaded = conversion!.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })!
                        .Invoke(null, new object[] { icon, buffer.ToArray(), false });
                    // A PNG that fails to decode stops registration with an exception instead of
                    // leaving a blank icon.
                    if (!(bool)loaded!) throw new InvalidOperationException("Could not decode Odin’s Belt icon.");
                    icon.name = "OdinsBelt inventory icon";
                    icon.filterMode = FilterMode.Bilinear;
                    icon.wrapMode = TextureWrapMode.Clamp;
                    data.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f), 100f) };
                }
            }
            ItemManager.Instance.AddItem(item);
        }
    }
}
