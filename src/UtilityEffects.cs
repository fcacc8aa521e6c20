/*
 * Keeps status effects from active belt utility slots applied to the local player. A Harmony
 * postfix on equipment updates calls Update. Update clears effects when the local player changes,
 * then Apply adds effects for active, enabled slot items. Apply removes previously added effects
 * that are no longer wanted, unless a normally equipped item grants the same effect.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UtilityBelt;

public static class UtilityEffects
{
    /// <summary>
    /// Name hashes of effects this class added itself. Only these are ever removed here.
    /// </summary>
    private static readonly HashSet<int> Added = new();
    private static Player owner;

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    private static class EquipmentChanged
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
                UtilityEffects.Update();
        }
    }

    public static void Update()
    {
        Player player = Player.m_localPlayer;
        // Any change of local player, including to null, strips the previous owner's added
        // effects.
        if (owner != player)
        {
            Clear();
            owner = player;
        }
        if (!player || !ObjectDB.instance) return;
        Apply(player);
    }

    public static void Apply(Player player)
    {
        var manager = player.GetSEMan();
        var belt = BeltNetwork.For(player);
        var wanted = new HashSet<int>();
        for (int slot = 1; slot <= BeltInventory.UtilityCount; slot++)
        {
            var item = belt?.Get(slot);
            var effect = item?.m_shared.m_equipStatusEffect;
            // A dead player or an unequipped belt wants nothing, so every recorded effect is
            // dropped in the loop below.
            if (player.IsDead() || belt?.Equipped != true || !belt.IsActive(slot) ||
                !effect || !Plugin.ItemEnabled(item))
                continue;
            int hash = effect.NameHash();
            wanted.Add(hash);
            // An effect that is already present is not recorded, so this class will not remove it
            // later.
            if (!manager.HaveStatusEffect(hash))
            {
                manager.AddStatusEffect(effect);
                Added.Add(hash);
            }
        }
        // The set is copied first because the loop removes entries from Added.
        foreach (int hash in Added.ToArray())
        {
            if (wanted.Contains(hash)) continue;
            bool normalCopy = player.GetInventory().GetAllItems().Any(item => item.m_equipped &&
                item.m_shared.m_equipStatusEffect &&
                item.m_shared.m_equipStatusEffect.NameHash() == hash);
            // The hash leaves Added even when an equipped item keeps the effect, so the item's
            // copy is left alone afterwards.
            if (!normalCopy) manager.RemoveStatusEffect(hash);
            Added.Remove(hash);
        }
    }

    public static void Clear()
    {
        // A destroyed owner skips removal, but the record is still cleared.
        if (owner)
            foreach (int hash in Added) owner.GetSEMan().RemoveStatusEffect(hash);
        Added.Clear();
        owner = null;
    }
}
