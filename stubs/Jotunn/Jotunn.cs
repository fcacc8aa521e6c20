// Replacement for the Jotunn library: cloned custom items with their recipes, the vanilla-prefabs event, the GUI canvas and its widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        Harmony harmony;
        void Awake()
        {
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwake)));
        }
        void OnDestroy() { harmony.UnpatchSelf(); ItemManager.Instance.Items.Clear(); }
        // Once the game's database is up: mods clone vanilla prefabs, the custom items go into the game, and the GUI canvas is made.
        static void ObjectDBAwake(ObjectDB __instance)
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            foreach (var item in ItemManager.Instance.Items) ItemManager.Register(item, __instance);
            GUIManager.Instance.CreateCanvas();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so no check of mod presence or version takes
        /// place, where Jotunn enforces them when a peer connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersionOnClients) { }
    }
    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.LoadImage(data);
    }
}

namespace Jotunn.Configs
{
    /// <summary>
    /// In this stub this is only a plain field, where Jotunn uses it to sync the entry from the
    /// server and to lock it for players who are not admins.
    /// </summary>
    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1, Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    // A copy of a vanilla item prefab under a new name, with its own item data.
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public ItemConfig ItemConfig;
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name ?? ItemDrop.m_itemData.m_shared.m_name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description ?? ItemDrop.m_itemData.m_shared.m_description;
            ItemConfig = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        GameObject container;
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!container) { container = new GameObject("_JotunnPrefabContainer"); container.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), container.transform, false);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        internal readonly List<CustomItem> Items = new();
        /// <summary>
        /// In this stub the method returns true every time and accepts duplicates, where Jotunn
        /// refuses an item that has already been added and returns false.
        /// </summary>
        public bool AddItem(CustomItem customItem) { Items.Add(customItem); return true; }
        internal static void Register(CustomItem item, ObjectDB objectDB)
        {
            var config = item.ItemConfig;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop; recipe.m_amount = config.Amount; recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_craftingStation = ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement { m_resItem = objectDB.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover }).ToArray();
            objectDB.m_items.Add(item.ItemPrefab); objectDB.m_recipes.Add(recipe);
            ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
        }
    }

    // Builds the canvas for custom windows and their panels, texts and buttons.
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; private set; }
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        internal void CreateCanvas()
        {
            if (CustomGUIFront) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)CustomGUIFront.transform).sizeDelta = new Vector2(1920, 1080);
            CustomGUIFront.GetComponent<Canvas>().sortingOrder = 2;
        }
        static GameObject Widget(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var widget = new GameObject(name, typeof(RectTransform)); widget.transform.SetParent(parent, false);
            var rect = (RectTransform)widget.transform;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            return widget;
        }
        /// <summary>
        /// The draggable flag is ignored and the image gets no sprite in this stub, where Jotunn
        /// gives the panel the game's wood sprite and, when asked, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var panel = Widget("Woodpanel", parent, anchorMin, anchorMax, position, width, height); panel.AddComponent<Image>();
            return panel;
        }
        /// <summary>
        /// The outline, outline colour and content size fitter arguments are ignored in this stub,
        /// where Jotunn adds Outline and ContentSizeFitter components for them.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var widget = Widget("Text", parent, anchorMin, anchorMax, position, width, height);
            var label = widget.AddComponent<Text>(); label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return widget;
        }
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var button = Widget("Button", parent, anchorMin, anchorMax, position, width, height); button.AddComponent<Image>(); button.AddComponent<Button>();
            CreateText(text, button.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), default, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return button;
        }
    }
}
