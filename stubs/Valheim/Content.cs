// Stand-in for Valheim's vanilla prefabs: the few items, pieces, doors and the player that the mod and the host use, built in code.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class Content
{
    // The prefabs live under an inactive holder, as the game's do, so that only their copies are in the world.
    public static List<GameObject> Build(Transform parent)
    {
        var holder = new GameObject("Prefabs"); holder.SetActive(false); holder.transform.SetParent(parent, false);
        var prefabs = new List<GameObject>();
        // Every prefab shares this one sphere mesh and one material on its attach child, where the
        // game gives each item its own model.
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Sphere).GetComponent<MeshFilter>(); mesh.transform.SetParent(holder.transform, false);
        var material = new Material(Shader.Find("Standard"));
        GameObject Prefab(string name)
        {
            var prefab = new GameObject(name, typeof(ZNetView)); prefab.transform.SetParent(holder.transform, false); prefabs.Add(prefab);
            var attach = new GameObject("attach", typeof(MeshFilter), typeof(MeshRenderer)); attach.transform.SetParent(prefab.transform, false);
            attach.GetComponent<MeshFilter>().sharedMesh = mesh.sharedMesh; attach.GetComponent<MeshRenderer>().sharedMaterial = material;
            return prefab;
        }
        ItemDrop Item(string name, string english, ItemType type, int stack = 1, StatusEffect effect = null)
        {
            var drop = Prefab(name).AddComponent<ItemDrop>();
            // Icons are blank 32 by 32 textures, where the game's icons are drawn artwork.
            var icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f)); icon.name = name;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack, m_icons = new[] { icon }, m_equipStatusEffect = effect };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            Localization.instance.AddWord("item_" + name.ToLowerInvariant(), english);
            return drop;
        }
        T Effect<T>(string name) where T : StatusEffect { var effect = ScriptableObject.CreateInstance<T>(); effect.name = name; return effect; }
        void Door(string name, ItemDrop key, bool consume) { var door = Prefab(name).AddComponent<Door>(); door.m_keyItem = key; door.m_consumeKey = consume; }

        Item("BeltStrength", "Megingjord", ItemType.Utility, effect: Effect<StatusEffect>("BeltStrength"));
        Item("Wishbone", "Wishbone", ItemType.Utility, effect: Effect<StatusEffect>("Wishbone"));
        var demister = Effect<SE_Demister>("Demister");
        demister.m_ballPrefab = Prefab("demister_ball"); demister.m_ballPrefab.AddComponent<Demister>();
        Item("Demister", "Wisplight", ItemType.Utility, effect: demister);
        Item("Lantern", "Dvergr lantern", ItemType.Torch);
        Door("crypt_door", Item("CryptKey", "Swamp key", ItemType.Misc), false);
        Door("hildir_door", Item("HildirKey_forestcrypt", "Hildir's forest key", ItemType.Misc), true);
        Door("tower_door", Item("TowerKey", "Tower key", ItemType.Misc), false);
        Item("TrinketBronzeHealth", "Bronze heart trinket", ItemType.Trinket);
        Item("Resin", "Resin", ItemType.Material, 100);
        foreach (var (name, english) in new[] { ("LeatherScraps", "Leather scraps"), ("Bronze", "Bronze"), ("Chain", "Chain"), ("Iron", "Iron") }) Item(name, english, ItemType.Material, 50);
        Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest);
        Prefab("wood_floor");
        Prefab("piece_workbench").AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Prefab("Player").AddComponent<Player>();
        return prefabs;
    }
}
