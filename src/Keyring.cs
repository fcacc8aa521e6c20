/*
 * Lets keys stored in an equipped belt count as carried. Keys are recognised by prefab name from a
 * built-in set, names added at run time, and a comma-separated config list. Patches widen the
 * player's HaveItem check to include the belt, and make RemoveItem consume a belt key through a
 * network request when the inventory holds no match. While the network is busy, a door that
 * consumes its key only accepts keys held in the inventory itself.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityBelt;

public static class Keyring
{
    /// <summary>
    /// Matching is exact and case-sensitive.
    /// </summary>
    static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "CryptKey","BloodGoldKey","DvergrKey","HildirKey_forestcrypt","HildirKey_mountaincave",
        "HildirKey_plainsfortress","HildirKeyBrass","HildirKeySilver","HildirKeyBronze",
        "KeyHildirBrass","KeyHildirSilver","KeyHildirBronze"
    };

    /// <summary>Lets an additional prefab count as a key.</summary>
    public static void RegisterKey(string prefabName)
    { if (!string.IsNullOrWhiteSpace(prefabName)) Keys.Add(prefabName); }
    /// <summary>
    /// The config string is split on every call, and each entry is trimmed, so "CryptKey,
    /// DvergrKey" matches both names.
    /// </summary>
    public static bool IsKey(string prefabName) => Keys.Contains(prefabName) ||
        Plugin.AdditionalKeys.Value.Split(',').Any(k => k.Trim() == prefabName);
    /// <summary>
    /// Finds every scene prefab component with an m_keyItem field, public or private, and registers
    /// that item's name, so locks other than the listed ones are picked up too.
    /// </summary>
    internal static void Discover()
    {
        if (!ZNetScene.instance) return;
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab)
                foreach (var component in prefab.GetComponents<Component>())
                {
                    if (!component) continue;
                    var key = component.GetType().GetField("m_keyItem",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance)?.GetValue(component) as ItemDrop;
                    if (key) RegisterKey(key.name);
                }
    }

    /// <summary>
    /// Matches the item's shared name rather than its prefab, and only while the belt is equipped.
    /// With matchWorldLevel set, a key from a lower world level does not count.
    /// </summary>
    public static bool Have(Player? player, string sharedName, bool matchWorldLevel = true)
    {
        var belt = BeltNetwork.For(player);
        if (belt == null || !belt.Equipped) return false;
        return belt.Inventory.GetAllItems().Any(i => IsKey(BeltInventory.Prefab(i)) && i.m_shared.m_name == sharedName &&
            (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    static class KeyLookup
    {
        static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            var player = Player.m_localPlayer;
            // Only fills in a false result for the local player's own inventory; other inventories
            // are left alone.
            if (!__result && player && ReferenceEquals(__instance, player.GetInventory()))
                __result = Have(player, name, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    static class ConsumeKey
    {
        static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            var player = Player.m_localPlayer;
            if (!player || !ReferenceEquals(__instance, player.GetInventory()) || amount <= 0) return;
            // If the inventory itself holds a match, vanilla removes it and the belt is untouched.
            if (__instance.GetAllItems().Any(i => i.m_shared.m_name == name && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel))) return;
            var belt = BeltNetwork.For(player);
            if (belt == null || !belt.Equipped) return;
            // A negative itemQuality accepts any quality.
            var key = belt.Inventory.GetAllItems().FirstOrDefault(i => IsKey(BeltInventory.Prefab(i)) && i.m_shared.m_name == name &&
                (itemQuality < 0 || i.m_quality == itemQuality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel));
            // The slot index flattens the grid position with rows of 8, so (3, 1) gives 11. The
            // amount is zeroed only when Request returns true, leaving vanilla nothing to remove.
            if (key != null && BeltNetwork.Request(4, key.m_gridPos.x + key.m_gridPos.y * 8)) amount = 0;
        }
    }

    [HarmonyPatch(typeof(Door), "HaveKey")]
    static class ConsumingLockDuringTransfer
    {
        static void Postfix(Door __instance, Humanoid player, bool matchWorldLevel, ref bool __result)
        {
            // Acts only while BeltNetwork is busy, only for doors that consume their key, and only
            // for the local player.
            if (!__result || !__instance.m_consumeKey || !BeltNetwork.Busy || !ReferenceEquals(player, Player.m_localPlayer) || !__instance.m_keyItem) return;
            bool real = player.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == __instance.m_keyItem.m_itemData.m_shared.m_name &&
                (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));
            // A key found only in the belt does not open such a door during that time.
            if (!real) __result = false;
        }
    }
}
