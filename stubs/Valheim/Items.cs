// Stand-in for Valheim's items: item data, inventories with their grid and save format, the object database, recipes and status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public bool m_autoPickup = true, m_autoDestroy = true;
    void Awake() => m_itemData = m_itemData.Clone();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { Material, Utility, Trinket, Misc, Chest, Torch }
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1;
            public bool m_useDurability;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
        public Sprite GetIcon() => m_shared.m_icons[0];
    }
}

public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new();
    /// <summary>
    /// The name and the background sprite are dropped here, while the game's Inventory keeps its
    /// name.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (m_width * m_height - m_inventory.Count) * max + m_inventory.Where(other => Stacks(other, item)).Sum(other => Math.Max(0, max - other.m_stack));
        return room >= (stack < 0 ? item.m_stack : stack);
    }
    // Fills the stacks of the same item first, then the first empty cells, row by row.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        foreach (var other in m_inventory.Where(other => Stacks(other, item) && other.m_stack < max))
        {
            int moved = Math.Min(left, max - other.m_stack); other.m_stack += moved; left -= moved;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var part = left > max ? item.Clone() : item; part.m_stack = Math.Min(left, max); left -= part.m_stack;
            int cell = Enumerable.Range(0, m_width * m_height).First(i => GetItemAt(i % m_width, i / m_width) == null);
            part.m_gridPos = new Vector2i(cell % m_width, cell / m_width); m_inventory.Add(part);
        }
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at == null) { item.m_gridPos = pos; m_inventory.Add(item); return true; }
        if (!Stacks(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
        at.m_stack += item.m_stack; return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount; if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel)).ToArray())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack); item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(item => item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel));
    public void RemoveAll() => m_inventory.Clear();
    // The stand-in's GUI reads the items afresh each frame, so a change needs no further notice.
    void Changed(bool changed, bool weightChanged) { }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_worldLevel); pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool(); item.m_quality = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            for (int data = pkg.ReadInt(); data > 0; data--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; m_items.AddRange(ZNetScene.instance.m_prefabs.Where(prefab => prefab.GetComponent<ItemDrop>())); }
    void OnDestroy() => instance = null;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class StatusEffect : ScriptableObject { public int NameHash() => name.GetStableHashCode(); }

public class SE_Demister : StatusEffect { public GameObject m_ballPrefab; }

public class Demister : MonoBehaviour { }

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(effect => effect.NameHash() == nameHash);
    public void AddStatusEffect(StatusEffect statusEffect) { if (!HaveStatusEffect(statusEffect.NameHash())) m_statusEffects.Add(statusEffect); }
    public void RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash);
}
