// Stand-in for Valheim's characters, the game session, the character profile on disk, and doors with locks.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected SEMan m_seman;
    // What a character makes for itself in Awake is each copy's own.
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_seman = new(); }
    void Update() { if (m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position); }
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    /// <summary>
    /// Always false in this stub, while the game reports true while a character is being
    /// teleported.
    /// </summary>
    public bool IsTeleporting() => false;
    public void SetHealth(float health) { if (health <= 0 && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true); }
}

// Equips one utility item; its prefab's hash goes to the ZDO and its equip effect to the status effects.
public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_utilityItem;
    HashSet<StatusEffect> m_equipmentStatusEffects = new();
    protected override void Awake() { base.Awake(); m_inventory = new("Inventory", null, 8, 4); }
    public Inventory GetInventory() => m_inventory;
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Any item that is not of the Utility type is refused here, while the game's Humanoid also
        // equips weapons, armour and other gear.
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
        UnequipItem(m_utilityItem, false);
        m_utilityItem = item; item.m_equipped = true;
        SetupEquipment();
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_utilityItem) return;
        m_utilityItem = null; item.m_equipped = false;
        SetupEquipment();
    }
    protected void SetupEquipment()
    {
        m_nview.GetZDO().Set(ZDOVars.s_utilityItem, m_utilityItem != null && m_utilityItem.m_dropPrefab ? m_utilityItem.m_dropPrefab.name.GetStableHashCode() : 0);
        UpdateEquipmentStatusEffects();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var effects = new HashSet<StatusEffect>();
        if (m_utilityItem?.m_shared.m_equipStatusEffect) effects.Add(m_utilityItem.m_shared.m_equipStatusEffect);
        foreach (var effect in m_equipmentStatusEffects) if (!effects.Contains(effect)) m_seman.RemoveStatusEffect(effect.NameHash());
        foreach (var effect in effects) m_seman.AddStatusEffect(effect);
        m_equipmentStatusEffects = effects;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData;
    protected override void Awake() { base.Awake(); m_customData = new(); }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0;
    public void SetPlayerID(long playerID, string name) => m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    // No equip queue in the stand-in: equipping happens at once.
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_utilityItem = m_inventory.GetAllItems().Find(item => item.m_equipped);
        SetupEquipment();
    }
}

// The character's file: characters/<name>.fch in the working folder.
public class PlayerProfile
{
    public readonly string m_playerName;
    public readonly long m_playerID;
    readonly string m_filename;
    byte[] m_playerData;
    public PlayerProfile(string name, long id) { m_playerName = name; m_playerID = id; m_filename = Path.GetFullPath(Path.Combine("characters", name.ToLowerInvariant() + ".fch")); }
    public void Load() { if (File.Exists(m_filename)) m_playerData = File.ReadAllBytes(m_filename); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(m_filename)); File.WriteAllBytes(m_filename, m_playerData ?? new byte[0]); return true; }
        catch (IOException) { return false; }
    }
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public void LoadPlayerData(Player player) { if (m_playerData?.Length > 0) player.Load(new ZPackage(m_playerData)); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    PlayerProfile m_playerProfile;
    /// <summary>
    /// Always loads one fixed profile here, while the game uses the profile chosen by the player.
    /// </summary>
    void Awake() { instance = this; m_playerProfile = new PlayerProfile("Selbedor", 101010101); m_playerProfile.Load(); }
    void OnDestroy() => instance = null;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public Player SpawnPlayer(Vector3 position)
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.m_playerID, m_playerProfile.m_playerName);
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        return player;
    }
    public void RequestRespawn()
    {
        var dead = Player.m_localPlayer; var position = dead.transform.position;
        m_playerProfile.SavePlayerData(dead);
        Destroy(dead.gameObject);
        SpawnPlayer(position);
    }
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => SavePlayerProfile(true);
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    // True when the door opens, false when it stays locked.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (!m_keyItem) return true;
        if (!HaveKey(character)) return false;
        if (m_consumeKey) character.GetInventory().RemoveItem(m_keyItem.m_itemData.m_shared.m_name, 1);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveKey(Humanoid player, bool matchWorldLevel = true) => player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name, matchWorldLevel);
}
