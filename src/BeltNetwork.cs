/*
 * Keeps the contents of belt items on the server as the one current record and mirrors them to
 * clients over three routed RPCs: request, reply and snapshot. A client sends either a sync
 * (action 0) or a change request. Each request carries its belt id, the ids of every belt it holds
 * and its equipped belt. The server checks the sender, loads that belt's record from memory, disk
 * or the client's own contents, applies the change to a copy and writes it out. Only after the
 * write completes does it broadcast a snapshot and reply. Each client keeps at most one pending
 * request, saved into player custom data and resent every two seconds until a reply acknowledges
 * it. Update must run every frame: it registers the handlers and clears every table whenever the
 * RPC instance or world changes.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace UtilityBelt
{
    /// <summary>
    /// All state is static, so one process holds both the server-side tables and the client-side
    /// tables. On a host both sets are filled at once.
    /// </summary>
    public static class BeltNetwork
    {
        /// <summary>
        /// The single client request awaiting the server. It is serialized to base64 so it survives
        /// a relog inside the player's custom data.
        /// </summary>
        private sealed class Pending
        {
            public int Action;
            public int Slot;
            public long Revision;
            public bool Acknowledged;
            public string Encode()
            {
                ZPackage p = new ZPackage();
                // The write order must match the read order in Decode. BeltId is written last, so
                // an encoded string that lacks it still decodes.
                p.Write(Action); p.Write(Slot); p.Write(Revision); p.Write(Transaction); p.Write(Payload); p.Write(Receipt); p.Write(Acknowledged); p.Write(BeltId);
                return Convert.ToBase64String(p.GetArray());
            }
            public static Pending Decode(string value)
            {
                ZPackage p = new ZPackage(Convert.FromBase64String(value));
                // Object initializers evaluate in source order, so the fields are read in the
                // order Encode wrote them. BeltId is read only when bytes remain; otherwise it is
                // left empty and Update fills it in later.
                return new Pending { Action = p.ReadInt(), Slot = p.ReadInt(), Revision = p.ReadLong(), Transaction = p.ReadString(), Payload = p.ReadString(), Receipt = p.ReadString(), Acknowledged = p.ReadBool(), BeltId = p.GetPos() < p.GetArray().Length ? p.ReadString() : "" };
            }
            public string BeltId = "";
            public string Transaction = "";
            public string Payload = "", Receipt = "";
        }

        /// <summary>
        /// The names of the routed RPCs, which server and clients register identically.
        /// </summary>
        private const string RequestRpc = "selbedor.odinsbelt.request";
        private const string ReplyRpc = "selbedor.odinsbelt.reply";
        private const string SnapshotRpc = "selbedor.odinsbelt.snapshot";
        public const string SaveKey = "selbedor.odinsbelt.state";
        public const string PendingKey = "selbedor.odinsbelt.pending";
        /// <summary>
        /// Server side, keyed by player ID: the record of the belt that player currently has
        /// selected.
        /// </summary>
        private static readonly Dictionary<long, BeltInventory> ServerStates = new Dictionary<long, BeltInventory>();
        /// <summary>
        /// Client side, keyed by player ID: the last state the server sent for the selected belt.
        /// </summary>
        private static readonly Dictionary<long, BeltInventory> ClientStates = new Dictionary<long, BeltInventory>();
        /// <summary>
        /// Server side: the peer, character ZDOID and last known position of each player who has
        /// synced. The position is where contents drop on logout.
        /// </summary>
        private static readonly Dictionary<long, (long Peer, ZDOID Player, Vector3 Position)> Online = new Dictionary<long, (long, ZDOID, Vector3)>();
        /// <summary>
        /// Players whose death has already been handled, so their contents drop once per death
        /// rather than every frame.
        /// </summary>
        private static readonly HashSet<long> Dead = new HashSet<long>();
        /// <summary>
        /// Players with a record write in flight. Their requests are ignored until the write
        /// callback runs.
        /// </summary>
        private static readonly HashSet<long> Committing = new HashSet<long>();
        /// <summary>
        /// The hashed sender account last seen for each player ID.
        /// </summary>
        private static readonly Dictionary<long, string> RecordOwners = new Dictionary<long, string>();
        /// <summary>
        /// Client side: the belt id the server confirmed as selected, per player.
        /// </summary>
        private static readonly Dictionary<long, string> SelectedIds = new Dictionary<long, string>();
        private static readonly Dictionary<long, string> ServerSelectedIds = new Dictionary<long, string>();
        /// <summary>
        /// The belt each player visibly wears, as sent by the server. For reads it for players
        /// other than the local one.
        /// </summary>
        private static readonly Dictionary<long, BeltInventory> EquippedStates = new Dictionary<long, BeltInventory>();
        /// <summary>
        /// Server cache of belt records keyed by belt id, shared by every player who selects that
        /// belt.
        /// </summary>
        private static readonly Dictionary<string, BeltInventory> Records = new Dictionary<string, BeltInventory>();
        /// <summary>
        /// The belt ids each player last reported holding. They are used to refuse a belt another
        /// online player also claims.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> HeldIds = new Dictionary<long, HashSet<string>>();
        public const string ItemIdKey = "selbedor.odinsbelt.belt-id";
        public const string ItemStateKey = "selbedor.odinsbelt.contents";
        /// <summary>
        /// The RPC instance the handlers were registered on. A different instance means a new
        /// session.
        /// </summary>
        private static ZRoutedRpc registered;
        private static long world;
        /// <summary>
        /// Unscaled-time deadlines that throttle sync and request resends to one every two seconds.
        /// </summary>
        private static float nextSync, nextRetry;
        private static Pending pending;
        private static long localId;
        /// <summary>
        /// The belt the player picked through Select. It takes priority while the belt UI is open.
        /// </summary>
        private static ItemDrop.ItemData selectedItem;
        /// <summary>
        /// True from sending a sync until an accepted reply carries the matching syncTransaction.
        /// </summary>
        private static bool awaitingSync;
        /// <summary>
        /// What the last sync described. Update compares these values with the current inventory to
        /// decide whether to sync again.
        /// </summary>
        private static string synchronizedId = "", synchronizedEquipped = "", synchronizedHeld = "", syncTransaction = "";

        /// <summary>
        /// Decodes the belt contents stored on an item. The result is cached per item reference and
        /// decoded again only when the stored string changes, so repeated calls return the same
        /// instance.
        /// </summary>
        private static BeltInventory Contents(ItemDrop.ItemData item)
        {
            // A missing contents key is treated as an empty string.
            string encoded = item.m_customData.TryGetValue(ItemStateKey, out string value) ? value : "";
            if (!DecodedItems.TryGetValue(item, out var cached) || cached.Encoded != encoded)
            {
                cached = (encoded, BeltInventory.Decode(encoded));
                DecodedItems[item] = cached;
            }
            // The equipped flag is refreshed on every call because the cached instance outlives
            // equip changes.
            cached.Inventory.NativeEquipped = item.m_equipped;
            return cached.Inventory;
        }
        private static readonly Dictionary<ItemDrop.ItemData, (string Encoded, BeltInventory Inventory)> DecodedItems = new Dictionary<ItemDrop.ItemData, (string, BeltInventory)>();

        /// <summary>
        /// Joins the ids of all held belts, sorted and deduplicated, so equal sets give equal
        /// strings. Calling Identity may assign ids to belts as a side effect.
        /// </summary>
        private static string Owned(Player p) => string.Join(",", p.GetInventory().GetAllItems().Where(i => BeltInventory.Prefab(i) == "OdinsBelt").Select(Identity).Distinct().OrderBy(id => id));
        /// <summary>
        /// Returns the belt's 32-digit hex GUID. When the id is missing or not in "N" format, a new
        /// one is written into the item so it persists with the item.
        /// </summary>
        public static string Identity(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue(ItemIdKey, out string value) || !Guid.TryParseExact(value, "N", out Guid id)) item.m_customData[ItemIdKey] = value = Guid.NewGuid().ToString("N");
            return value;
        }
        private static ItemDrop.ItemData EquippedItem(Player p) => p.GetInventory().GetAllItems().FirstOrDefault(i => BeltInventory.Prefab(i) == "OdinsBelt" && i.m_equipped);
        /// <summary>
        /// Picks the belt to act on. While the UI is open, the selected belt is used if it is still
        /// held. Otherwise the equipped belt is used, then the selected belt, then the first belt
        /// in the inventory. Example: with the UI closed, belt A equipped and belt B selected, the
        /// result is A.
        /// </summary>
        private static ItemDrop.ItemData CurrentItem(Player p)
        {
            if (BeltUI.Open && selectedItem != null && p.GetInventory().ContainsItem(selectedItem)) return selectedItem;
            var equipped = EquippedItem(p);
            // The first-belt fallback applies only when nothing is equipped and the selected belt
            // is gone. If the selected belt is still held, the next line returns it.
            if (equipped == null && (selectedItem == null || !p.GetInventory().ContainsItem(selectedItem))) return p.GetInventory().GetAllItems().FirstOrDefault(i => BeltInventory.Prefab(i) == "OdinsBelt");
            return equipped ?? selectedItem;
        }
        /// <summary>
        /// Syncs only when no request is pending and the server has not yet confirmed the current
        /// belt.
        /// </summary>
        public static void SynchronizeSelected()
        {
            if (registered == null || !Player.m_localPlayer || Busy || Ready) return;
            SendSync(Player.m_localPlayer);
        }
        /// <summary>
        /// Clearing synchronizedId makes Update's comparison fail for the new belt, so a sync for
        /// it is sent on the next allowed tick. Ready stays false until the server confirms the new
        /// belt.
        /// </summary>
        public static bool Select(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!p || Busy || !p.GetInventory().ContainsItem(item) || BeltInventory.Prefab(item) != "OdinsBelt") return false;
            selectedItem = item;
            Identity(item);
            synchronizedId = "";
            awaitingSync = false;
            return true;
        }
        /// <summary>
        /// Prefers the server's state when the server's selected id matches the current item.
        /// Otherwise it falls back to the contents stored on the item.
        /// </summary>
        public static BeltInventory Selected(Player p)
        {
            ItemDrop.ItemData item = CurrentItem(p);
            if (item == null) return null;
            string id = Identity(item);
            if (SelectedIds.TryGetValue(p.GetPlayerID(), out string selectedId) && selectedId == id && ClientStates.TryGetValue(p.GetPlayerID(), out var state))
            {
                state.NativeEquipped = item.m_equipped;
                return state;
            }
            return Contents(item);
        }
        public static string LastMessage = "";
        public static bool Busy => pending != null;
        /// <summary>
        /// True only when no sync is outstanding and the server's confirmed selection equals the
        /// current belt. Store and Request refuse to act otherwise.
        /// </summary>
        public static bool Ready => !awaitingSync && Player.m_localPlayer && CurrentItem(Player.m_localPlayer) is { } i && SelectedIds.TryGetValue(Player.m_localPlayer.GetPlayerID(), out string id) && id == Identity(i);
        /// <summary>
        /// Reads the server peer ID through reflection, or returns 0 when no routed RPC instance
        /// exists.
        /// </summary>
        public static long ServerId => ZRoutedRpc.instance != null ? (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null) : 0;

        /// <summary>
        /// The local player's belt is read from the item itself, the equipped one first. Other
        /// players' belts come from server snapshots, and the result is null when none has arrived.
        /// </summary>
        public static BeltInventory For(Player player)
        {
            if (player == Player.m_localPlayer)
            {
                var item = EquippedItem(player) ?? CurrentItem(player);
                return item == null ? new BeltInventory() : Contents(item);
            }
            return EquippedStates.TryGetValue(player.GetPlayerID(), out var state) ? state : null;
        }

        public static void Update()
        {
            if (!ZNet.instance || ZRoutedRpc.instance == null || !ZNetScene.instance) return;
            // A new RPC instance or world UID starts a fresh session. Every table is cleared and
            // the handlers are registered on the new instance, so nothing from the previous world
            // carries over.
            if (registered != ZRoutedRpc.instance || world != ZNet.instance.GetWorldUID())
            {
                registered = ZRoutedRpc.instance; world = ZNet.instance.GetWorldUID();
                SelectedIds.Clear(); ServerSelectedIds.Clear(); EquippedStates.Clear(); Records.Clear(); HeldIds.Clear(); DecodedItems.Clear();
                selectedItem = null; synchronizedId = synchronizedEquipped = synchronizedHeld = syncTransaction = ""; awaitingSync = false;
                ServerStates.Clear(); ClientStates.Clear(); Online.Clear(); Dead.Clear(); Committing.Clear(); RecordOwners.Clear();
                pending = null;
                localId = 0;
                registered.Register<ZPackage>(RequestRpc, ReceiveRequest);
                registered.Register<ZPackage>(ReplyRpc, ReceiveReply);
                registered.Register<ZPackage>(SnapshotRpc, ReceiveSnapshot);
                Keyring.Discover();
            }
            // Only the server watches tracked players for logout and death.
            if (ZNet.instance.IsServer()) ObservePlayers();
            Player player = Player.m_localPlayer;
            if (!player || player.GetPlayerID() == 0) return;
            // A new local player ID restores saved client data and any saved pending request.
            // Setting nextSync to 0 makes the first sync go out immediately.
            if (localId != player.GetPlayerID())
            {
                localId = player.GetPlayerID(); pending = null;
                Persistence.RestoreClient(player);
                if (player.m_customData.TryGetValue(PendingKey, out string saved)) try { pending = Pending.Decode(saved); } catch (Exception e) { Plugin.Instance.Warn("Cannot restore pending belt transfer: " + e.Message); }
                // A pending request saved without a belt id is tied to the current belt.
                if (pending != null && pending.BeltId == "" && CurrentItem(player) is { } item) pending.BeltId = Identity(item);
                nextSync = 0;
            }
            // A request that was acknowledged but not completed, for example because the inventory
            // was full, is retried every frame.
            if (pending?.Acknowledged == true) CompletePending(player);
            // Whenever slot 0 holds an item and nothing is pending, a take (action 2) of slot 0 is
            // requested. Request refuses it when the player is not ready or has no room.
            if (!Busy && For(player)?.Get(0) != null) Request(2);
            // The empty branch skips syncing while a request is pending and state is known. It
            // also skips when the held belts, current belt and equipped belt all match the last
            // sync and the server confirmed that belt. Otherwise a sync goes out at most every two
            // seconds.
            if ((Busy && ClientStates.ContainsKey(localId)) || (!awaitingSync && synchronizedId == (CurrentItem(player) is { } current ? Identity(current) : "") && synchronizedEquipped == (EquippedItem(player) is { } equipped ? Identity(equipped) : "") && synchronizedHeld == Owned(player) && SelectedIds.TryGetValue(localId, out string selected) && selected == synchronizedId && ClientStates.ContainsKey(localId))) { }
            else if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 2; SendSync(player); }
            // The pending request is resent with the same transaction id. The server answers
            // duplicates from LastTransaction instead of applying them twice.
            if (pending != null && !pending.Acknowledged && ClientStates.ContainsKey(localId) && Time.unscaledTime >= nextRetry) { nextRetry = Time.unscaledTime + 2; Send(pending); }
        }

        /// <summary>
        /// Gates moving an item out of the inventory. Non-belts always pass, and the belt tied to
        /// the pending request is refused. Otherwise the client state is saved into the item first
        /// and the UI is closed.
        /// </summary>
        public static bool PrepareTransfer(ItemDrop.ItemData item)
        {
            if (BeltInventory.Prefab(item) != "OdinsBelt") return true;
            if (pending != null && Identity(item) == pending.BeltId)
            {
                LastMessage = "Wait for the item transfer to finish.";
                return false;
            }
            if (Player.m_localPlayer) SavePlayer(Player.m_localPlayer);
            BeltUI.Close();
            return true;
        }
        /// <summary>
        /// Saves the pending request, or removes it, and copies the server-confirmed state into the
        /// matching belt item's custom data. This keeps the item's stored contents in step with the
        /// server before the client data is saved.
        /// </summary>
        private static void SavePlayer(Player p)
        {
            if (pending != null) p.m_customData[PendingKey] = pending.Encode(); else p.m_customData.Remove(PendingKey);
            if (ClientStates.TryGetValue(p.GetPlayerID(), out var state) && SelectedIds.TryGetValue(p.GetPlayerID(), out string id) && p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue(ItemIdKey, out string value) && value == id) is { } item) item.m_customData[ItemStateKey] = state.Encode();
            Persistence.SaveClient(p);
        }
        /// <summary>
        /// Sends action 0 with revision 0 and slot 0. It targets the belt of an unacknowledged
        /// pending request if present, otherwise the current belt.
        /// </summary>
        private static void SendSync(Player p)
        {
            ItemDrop.ItemData item = pending != null && !pending.Acknowledged ? p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue(ItemIdKey, out string value) && value == pending.BeltId) : null;
            item ??= CurrentItem(p);
            string id = item != null ? Identity(item) : "";
            // A resend for the same belt keeps its transaction id, so any reply to an earlier copy
            // still matches syncTransaction.
            if (!awaitingSync || synchronizedId != id) syncTransaction = Guid.NewGuid().ToString("N");
            awaitingSync = true;
            ZPackage pkg = new ZPackage();
            pkg.Write(0); pkg.Write(p.GetZDOID()); pkg.Write(syncTransaction); pkg.Write(0L); pkg.Write(0);
            string equippedId = item != null ? Identity(item) : "";
            // One-time migration: player-level saved contents are copied into a belt that has no
            // contents. The marker key records that belt's id, so it never happens again for this
            // player.
            if (item != null && !item.m_customData.ContainsKey(ItemStateKey) && !p.m_customData.ContainsKey("selbedor.odinsbelt.state.migrated") && p.m_customData.TryGetValue(SaveKey, out string serverState)) {
                item.m_customData[ItemStateKey] = serverState; p.m_customData["selbedor.odinsbelt.state.migrated"] = equippedId;
            }
            // The item's contents travel with the sync, so the server can import them when it has
            // no record of this belt.
            pkg.Write(item != null && item.m_customData.TryGetValue(ItemStateKey, out string encoded) ? encoded : "");
            WriteIdentity(pkg, p, equippedId);
            synchronizedHeld = Owned(p);
            synchronizedId = equippedId;
            synchronizedEquipped = EquippedItem(p) is { } equipped ? Identity(equipped) : "";
            registered.InvokeRoutedRPC(ServerId, RequestRpc, pkg);
        }

        /// <summary>
        /// Moves one unit of an item into slots 1 to VisibleCapacity-1. A single-unit clone is
        /// packed, the item is unequipped and one unit is removed, and then action 1 is requested.
        /// </summary>
        public static bool Store(ItemDrop.ItemData item, int slot)
        {
            Player p = Player.m_localPlayer; var state = p ? Selected(p) : null;
            if (!p || registered == null || slot <= 0 || slot >= BeltInventory.VisibleCapacity || p.IsDead() || p.IsTeleporting() || state == null || !Ready || pending != null || !p.GetInventory().ContainsItem(item) || CurrentItem(p) == null || !SelectedIds.TryGetValue(p.GetPlayerID(), out string id) || id != Identity(CurrentItem(p)) || state.Get(slot) != null || !Plugin.ItemEnabled(item)) return false;
            var copy = item.Clone(); copy.m_stack = 1;
            if (!BeltInventory.ValidSlot(slot, copy, false)) return false;
            p.RemoveEquipAction(item); p.UnequipItem(item, false);
            string encoded = BeltInventory.PackItem(copy);
            // The unit leaves the inventory before the request goes out so it cannot be used twice
            // while pending. If the server rejects the store, the reply handler returns the
            // payload as the receipt and CompletePending gives it back.
            if (!p.GetInventory().RemoveItem(item, 1)) return false;
            if (Request(1, slot, encoded)) return true;
            p.GetInventory().AddItem(copy);
            return false;
        }
        /// <summary>
        /// Starts a change request. The server handles 1 put, 2 take, 3 lantern toggle, 4 remove
        /// from a key slot, 6 toggle a utility slot and 7 move or swap, with the target slot in the
        /// payload. The current revision is captured for the server's stale check.
        /// </summary>
        public static bool Request(int action, int slot = 0, string payload = "")
        {
            Player p = Player.m_localPlayer; var state = p ? Selected(p) : null; if (!p || registered == null || state == null || !Ready || pending != null || p.IsDead() || CurrentItem(p) == null || !SelectedIds.TryGetValue(p.GetPlayerID(), out string id) || id != Identity(CurrentItem(p))) return false;
            // A take needs an item in the slot and room for it in the inventory.
            if (action == 2 && (state.Get(slot) == null || !p.GetInventory().CanAddItem(state.Get(slot)))) return false;
            pending = new Pending { Action = action, Slot = slot, Payload = payload, Revision = state.Revision, BeltId = Identity(CurrentItem(p)), Transaction = Guid.NewGuid().ToString("N") };
            LastMessage = "";
            // Saved before sending, so a relog resumes the same transaction instead of starting a
            // second one.
            SavePlayer(p);
            nextRetry = Time.unscaledTime + 2;
            Send(pending);
            return true;
        }
        private static void Send(Pending request)
        {
            Player p = Player.m_localPlayer;
            if (!p || registered == null) return;
            ZPackage pkg = new ZPackage();
            // The field order must match the reads in ReceiveRequest.
            pkg.Write(request.Action); pkg.Write(p.GetZDOID()); pkg.Write(request.Transaction); pkg.Write(request.Revision); pkg.Write(request.Slot); pkg.Write(request.Payload);
            WriteIdentity(pkg, p, request.BeltId);
            registered.InvokeRoutedRPC(ServerId, RequestRpc, pkg);
        }
        /// <summary>
        /// Appends the belt id, the held-belt list, the equipped belt id and that belt's contents.
        /// </summary>
        private static void WriteIdentity(ZPackage pkg, Player p, string id)
        {
            pkg.Write(id); pkg.Write(Owned(p)); var equipped = EquippedItem(p); pkg.Write(equipped != null ? Identity(equipped) : "");
            pkg.Write(equipped != null && equipped.m_customData.TryGetValue(ItemStateKey, out string encoded) ? encoded : "");
        }

        private static string RecordPath(long id) => BeltPath(ServerSelectedIds[id]);
        /// <summary>
        /// One file per belt id under a per-world folder in the config directory.
        /// </summary>
        private static string BeltPath(string id)
        {
            return Path.Combine(Paths.ConfigPath, "OdinsBelt", world.ToString(), "items", id + ".belt");
        }
        /// <summary>
        /// The cached record wins, then the file on disk, then the contents the client imported.
        /// The result is cached, so later client imports for that belt are ignored.
        /// </summary>
        private static BeltInventory Canonical(string id, string imported)
        {
            if (Records.TryGetValue(id, out var state)) return state;
            string path = BeltPath(id);
            state = File.Exists(path) ? BeltInventory.Decode(File.ReadAllText(path)) : BeltInventory.Decode(imported);
            Records[id] = state; return state;
        }
        /// <summary>
        /// The host's own sender maps to "local". Remote senders map to the SHA-256 hex of their
        /// socket host name, which detects a player ID arriving from a different host.
        /// </summary>
        private static string Account(long sender)
        {
            if (sender == ServerId) return "local";
            string host = ZNet.instance.GetPeer(sender).m_rpc.GetSocket().GetHostName();
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(host))).Replace("-", "");
        }
        private static void Persist(long id, BeltInventory state)
        {
            Persistence.Write(RecordPath(id), Encoding.UTF8.GetBytes(state.Encode()));
        }
        /// <summary>
        /// Also makes the loaded record the player's current server state.
        /// </summary>
        private static BeltInventory Load(long id, string imported)
        {
            BeltInventory state = Canonical(ServerSelectedIds[id], imported);
            ServerStates[id] = state;
            return state;
        }

        /// <summary>
        /// The character ZDO must exist, be owned by the sender and carry a nonzero player ID. The
        /// host passes only for its own local player. A remote peer must be ready, the prefab must
        /// be a Player, and the ZDO must be the peer's character, or the peer has none yet, or the
        /// previous one is gone or dead, as after a respawn.
        /// </summary>
        private static bool Authorized(long sender, ZDOID pid, out ZDO player)
        {
            player = ZDOMan.instance.GetZDO(pid);
            if (player == null || player.GetOwner() != sender || player.GetLong(ZDOVars.s_playerID, 0) == 0) return false;
            if (sender == ServerId) return Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == pid;
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return false;
            var prefab = ZNetScene.instance.GetPrefab(player.GetPrefab());
            if (!prefab || !prefab.GetComponent<Player>()) return false;
            if (peer.m_characterID == pid || peer.m_characterID == ZDOID.None) return true;
            var old = ZDOMan.instance.GetZDO(peer.m_characterID);
            return old == null || old.GetBool(ZDOVars.s_dead);
        }

        /// <summary>
        /// Server handler for both sync and change requests, read in the layout Send and
        /// WriteIdentity produce.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            try
            {
                // Oversized packages are dropped before any parsing.
                if (pkg.GetArray().Length > 300000) return;
                int action = pkg.ReadInt(); ZDOID pid = pkg.ReadZDOID(); string tx = pkg.ReadString(); long revision = pkg.ReadLong(); int slot = pkg.ReadInt(); string encoded = pkg.ReadString(); string beltId = pkg.ReadString(); string heldCsv = pkg.ReadString(); string equippedId = pkg.ReadString(); string equippedEncoded = pkg.ReadString();
                // An empty belt id is allowed only for a sync. Every id given must be a 32-digit
                // "N" GUID.
                if ((beltId == "" ? action != 0 : !Guid.TryParseExact(beltId, "N", out _)) || (equippedId != "" && !Guid.TryParseExact(equippedId, "N", out _))) return;
                if (!Authorized(sender, pid, out ZDO player)) return;
                long id = player.GetLong(ZDOVars.s_playerID);
                // A player ID already tracked from another peer is ignored while that session
                // stays online.
                if (Online.TryGetValue(id, out var oldSession) && oldSession.Peer != sender) return;
                HashSet<string> incoming = new HashSet<string>(heldCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // The held list must contain the claimed belt and the equipped belt, hold at most
                // 300 entries and contain only GUIDs.
                if (incoming.Count > 300 || beltId != "" && !incoming.Contains(beltId) || equippedId != "" && !incoming.Contains(equippedId) || incoming.Any(key => !Guid.TryParseExact(key, "N", out _))) return;
                // Refuses a belt id that another online player also reports holding, so two
                // players cannot drive one record.
                if (HeldIds.Any(pair => pair.Key != id && Online.ContainsKey(pair.Key) && pair.Value.Contains(beltId))) return;
                HeldIds[id] = incoming;
                string account = Account(sender);
                // If the same player ID arrives from a different account, the cached state is
                // dropped.
                if (RecordOwners.TryGetValue(id, out string previousOwner) && previousOwner != account) ServerStates.Remove(id);
                RecordOwners[id] = account;
                // While a write is in flight the request is dropped silently. The client's
                // two-second resend brings it back.
                if (Committing.Contains(id)) return;
                ServerSelectedIds[id] = beltId;
                // Client contents are imported only by a sync. Change requests never supply them.
                BeltInventory state = beltId != "" ? Load(id, action == 0 ? encoded : "") : new BeltInventory();
                ServerStates[id] = state; state.NativeEquipped = NativeEquipped(player) && equippedId == beltId;
                // The equipped view is an encoded and decoded copy, so changing it never touches
                // the shared record.
                BeltInventory equipped = equippedId != "" && NativeEquipped(player) ? BeltInventory.Decode(Canonical(equippedId, equippedEncoded).Encode()) : new BeltInventory();
                equipped.NativeEquipped = equippedId != "" && NativeEquipped(player); EquippedStates[id] = equipped; Online[id] = (sender, pid, player.GetPosition());
                // A sync sends the sender a snapshot of every online player's state and broadcasts
                // this player's state to peer 0, which the routed RPC treats as everyone. It then
                // replies.
                if (action == 0)
                {
                    foreach (long other in Online.Keys.ToArray())
                        if (ServerStates.TryGetValue(other, out BeltInventory loaded)) Snapshot(sender, other, loaded);
                    Snapshot(0, id, state);
                    Reply(sender, id, tx, true, state, "", "");
                    return;
                }
                if (tx.Length != 32 || !Guid.TryParseExact(tx, "N", out _) || Committing.Contains(id)) return;
                // A resent transaction that already committed is answered with its stored receipt
                // without applying it again. Example: the reply was lost and the client resends;
                // it receives the same item back.
                if (state.LastTransaction == tx) { Reply(sender, id, tx, true, state, state.LastReceipt, ""); return; }
                // An optimistic check. Example: a client that sent revision 5 while the server
                // holds 6 gets a rejection carrying the current state, which refreshes its copy.
                if (player.GetBool(ZDOVars.s_dead) || revision != state.Revision || slot < 0 || slot >= BeltInventory.Capacity) { Reply(sender, id, tx, false, state, "", "Belt changed. Please try again."); return; }
                // Changes go to a deep copy, so a rejected action leaves the stored state
                // untouched.
                var next = BeltInventory.Decode(state.Encode());
                string receipt = "";
                bool ok = false;
                // A put accepts only slots 1 to VisibleCapacity-1 and payloads of at most 65536
                // characters.
                if (action == 1 && slot > 0 && slot < BeltInventory.VisibleCapacity && encoded.Length <= 65536)
                {
                    var item = BeltInventory.UnpackItem(encoded);
                    ok = Plugin.ItemEnabled(item) && next.Put(slot, item);
                }
                else if ((action == 2 || action == 4) && next.Get(slot) is { } cargo && (action == 2 || slot >= BeltInventory.KeyStart))
                {
                    // A take returns the packed item as a receipt. Action 4 works only on slots
                    // from KeyStart upward and sends no receipt, so the item is removed without
                    // being returned.
                    if (action == 2) receipt = BeltInventory.PackItem(cargo);
                    next.Inventory.RemoveItem(cargo);
                    ok = true;
                }
                else if (action == 3) { int lantern = next.FindUtility("Lantern", false); if (lantern != 0 && Plugin.LanternEnabled.Value) { next.ActiveSlots ^= 1 << lantern; ok = true; } }
                else if (action == 6 && slot >= 1 && slot <= BeltInventory.UtilityCount && next.Get(slot) is { } utility && Plugin.ItemEnabled(utility)) { next.ActiveSlots ^= 1 << slot; ok = true; }
                else if (action == 7 && int.TryParse(encoded, out int target) && target > 0 && target < BeltInventory.VisibleCapacity && slot > 0 && slot < BeltInventory.VisibleCapacity)
                {
                    // Action 7 moves an item to the target slot and swaps any occupant back,
                    // provided each item is valid in its new slot.
                    ItemDrop.ItemData moving = next.Get(slot), displaced = next.Get(target);
                    if (moving != null && BeltInventory.ValidSlot(target, moving, false) && (displaced == null || BeltInventory.ValidSlot(slot, displaced, false)))
                    {
                        // Active flags follow the items only when both slots lie below KeyStart.
                        // Example: slot 2 active and slot 5 inactive; after the swap bit 5 is set
                        // and bit 2 is cleared.
                        bool movingActive = next.IsActive(slot), displacedActive = next.IsActive(target);
                        next.Inventory.RemoveItem(moving); if (displaced != null) next.Inventory.RemoveItem(displaced);
                        next.Put(target, moving); if (displaced != null) next.Put(slot, displaced);
                        if (slot < BeltInventory.KeyStart && target < BeltInventory.KeyStart)
                        {
                            next.ActiveSlots &= ~((1 << slot) | (1 << target));
                            if (movingActive) next.ActiveSlots |= 1 << target;
                            if (displacedActive) next.ActiveSlots |= 1 << slot;
                        }
                        ok = true;
                    }
                }
                if (!ok) { Reply(sender, id, tx, false, state, "", "That item cannot go in this slot."); return; }
                next.PromoteSavedKeys();
                next.LanternOn = next.FindUtility("Lantern", true) != 0;
                // The revision increment makes clients holding the old revision reject stale
                // views. The transaction and receipt are kept to answer resends.
                next.Revision++; next.LastTransaction = tx; next.LastReceipt = receipt;
                // The new state is published in memory before the write is confirmed. The failure
                // callback puts the old state back.
                ServerStates[id] = next;
                Records[beltId] = next;
                // Blocks further requests from this player until a write callback runs.
                Committing.Add(id);
                // On success the equipped view is refreshed, the state is broadcast and the sender
                // is told. On failure the old state is restored and the request is rejected.
                Persistence.Write(RecordPath(id), Encoding.UTF8.GetBytes(next.Encode()), () =>
                {
                    Committing.Remove(id);
                    if (equippedId == beltId && NativeEquipped(player)) { var equippedState = BeltInventory.Decode(next.Encode()); equippedState.NativeEquipped = true; EquippedStates[id] = equippedState; }
                    Snapshot(0, id, next);
                    Reply(sender, id, tx, true, next, receipt, "");
                }, () =>
                {
                    ServerStates[id] = state;
                    Records[beltId] = state;
                    Committing.Remove(id);
                    Reply(sender, id, tx, false, state, "", "Could not save belt. Please try again.");
                });
            }
            catch (Exception e) { Plugin.Instance.Warn("Belt request rejected: " + e.Message); }
        }
        /// <summary>
        /// Sends the player ID, the state, the selected belt id and the equipped view. Peer 0
        /// broadcasts to everyone.
        /// </summary>
        private static void Snapshot(long peer, long id, BeltInventory state)
        {
            ZPackage payload = new ZPackage(); payload.Write(id); payload.Write(state.Encode()); payload.Write(ServerSelectedIds[id]); payload.Write(EquippedStates.TryGetValue(id, out var equipped) ? equipped.Encode() : "");
            registered.InvokeRoutedRPC(peer, SnapshotRpc, payload);
        }
        private static void Reply(long peer, long id, string transaction, bool accepted, BeltInventory state, string receipt, string message)
        {
            ZPackage pkg = new ZPackage();
            // The field order must match the reads in ReceiveReply.
            pkg.Write(id); pkg.Write(transaction); pkg.Write(accepted); pkg.Write(state.Encode()); pkg.Write(receipt); pkg.Write(message); pkg.Write(ServerSelectedIds[id]);
            registered.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }
        /// <summary>
        /// Accepted only from the server. The equipped view always updates, and the selected state
        /// updates as described below.
        /// </summary>
        private static void ReceiveSnapshot(long sender, ZPackage pkg)
        {
            if (sender != ServerId || pkg.GetArray().Length > 300000) return;
            try
            {
                long id = pkg.ReadLong(); var state = BeltInventory.Decode(pkg.ReadString()); string selectedId = pkg.ReadString(); var equipped = BeltInventory.Decode(pkg.ReadString()); EquippedStates[id] = equipped;
                // A snapshot replaces local state when the selection differs or its revision is
                // not older. Example: a local revision of 7 for the same belt ignores a snapshot
                // at 6.
                if (!SelectedIds.TryGetValue(id, out string localSelectedId) || localSelectedId != selectedId || !ClientStates.TryGetValue(id, out var localState) || state.Revision >= localState.Revision) { SelectedIds[id] = selectedId; ClientStates[id] = state; var p = Player.m_localPlayer; if (p && p.GetPlayerID() == id) SavePlayer(p); }
            }
            catch (Exception e) { Plugin.Instance.Warn("Invalid belt snapshot: " + e.Message); }
        }
        private static void ReceiveReply(long sender, ZPackage pkg)
        {
            // The size limit is higher than for snapshots because a reply can also carry a receipt
            // item.
            if (sender != ServerId || pkg.GetArray().Length > 400000) return;
            try
            {
                long id = pkg.ReadLong();
                string transaction = pkg.ReadString();
                bool accepted = pkg.ReadBool();
                var state = BeltInventory.Decode(pkg.ReadString());
                string receipt = pkg.ReadString();
                LastMessage = pkg.ReadString();
                string selectedId = pkg.ReadString();
                var p = Player.m_localPlayer;
                if (!p || id != p.GetPlayerID()) return;
                if (transaction == syncTransaction)
                {
                    // A rejected sync keeps awaitingSync set. Ready stays false and Update sends
                    // another sync after two seconds.
                    if (!accepted) { awaitingSync = true; BeltUI.Refresh(); return; }
                    awaitingSync = false;
                }
                if (!SelectedIds.TryGetValue(id, out string localSelectedId) || localSelectedId != selectedId || !ClientStates.TryGetValue(id, out var localState) || state.Revision >= localState.Revision) { SelectedIds[id] = selectedId; ClientStates[id] = state; }
                if (pending != null && pending.Transaction == transaction)
                {
                    pending.Acknowledged = true;
                    // An accepted request takes the server's receipt. A rejected store gets its
                    // own payload back so the removed unit is returned; any other rejection
                    // returns nothing.
                    pending.Receipt = accepted ? receipt : pending.Action == 1 ? pending.Payload : "";
                    SavePlayer(p);
                    CompletePending(p);
                }
                else SavePlayer(p);
                BeltUI.Refresh();
            }
            catch (Exception e) { Plugin.Instance.Warn("Cannot apply belt reply: " + e.Message); }
        }
        /// <summary>
        /// Adds the receipt item to the inventory. If there is no room, the request stays
        /// acknowledged and pending and is retried every frame from Update.
        /// </summary>
        private static void CompletePending(Player p)
        {
            if (pending == null || !pending.Acknowledged) return;
            ItemDrop.ItemData received = null;
            if (!string.IsNullOrEmpty(pending.Receipt))
            {
                var item = BeltInventory.UnpackItem(pending.Receipt);
                if (!p.GetInventory().CanAddItem(item) || !p.GetInventory().AddItem(item)) { LastMessage = "Make room in your inventory to receive the item."; return; }
                received = item;
            }
            // An exception from the drag-and-drop callback is only logged, so pending is still
            // cleared.
            try { BeltDragAndDrop.TransferFinished(pending.Action, pending.Slot, received); }
            catch (Exception e) { Plugin.Instance.Warn("Could not place the received item in the selected slot: " + e.Message); }
            pending = null;
            SavePlayer(p);
            BeltUI.Refresh();
        }

        /// <summary>
        /// For each tracked player, a vanished peer, or a host whose local player changed, is
        /// untracked and, unless configured otherwise, drops its contents at the last known
        /// position. A death drops the contents once until the player is alive again.
        /// </summary>
        private static void ObservePlayers()
        {
            foreach (var tracked in Online.ToArray())
            {
                ZDO z = ZDOMan.instance.GetZDO(tracked.Value.Player);
                bool alive = tracked.Value.Peer == ServerId ? Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == tracked.Value.Player : ZNet.instance.GetPeer(tracked.Value.Peer) != null;
                if (!alive) { if (!Plugin.KeepOnLogout.Value) DropContents(tracked.Key, tracked.Value.Position); Online.Remove(tracked.Key); HeldIds.Remove(tracked.Key); Dead.Remove(tracked.Key); continue; }
                if (z == null) continue;
                var state = ServerStates[tracked.Key];
                // When the player takes the belt off, the equipped flag is cleared and a snapshot
                // tells clients.
                if (!NativeEquipped(z) && EquippedStates.TryGetValue(tracked.Key, out var equipped) && equipped.NativeEquipped) { equipped.NativeEquipped = false; Snapshot(0, tracked.Key, state); }
                Online[tracked.Key] = (tracked.Value.Peer, tracked.Value.Player, z.GetPosition());
                if (z.GetBool(ZDOVars.s_dead)) { if (Dead.Add(tracked.Key) && !Plugin.KeepOnDeath.Value) DropContents(tracked.Key, z.GetPosition()); } else Dead.Remove(tracked.Key);
            }
        }
        /// <summary>
        /// Compares the utility-slot item hash on the character ZDO with the stable hash of the
        /// belt prefab name.
        /// </summary>
        public static bool NativeEquipped(ZDO player) => player.GetInt(ZDOVars.s_utilityItem, 0) == "OdinsBelt".GetStableHashCode();
        /// <summary>
        /// Replaces the record with an empty one and spawns clones of the items. The revision is
        /// raised so clients accept the empty state. The transaction and receipt are kept so a
        /// resend of the last request is still answered without being applied again.
        /// </summary>
        private static void DropContents(long id, Vector3 position)
        {
            if (!ServerStates.TryGetValue(id, out var state) || state.Inventory.GetAllItems().Count == 0) return;
            var dropped = state.Inventory.GetAllItems().Select(item => item.Clone()).ToArray();
            var empty = new BeltInventory { Revision = state.Revision + 1, LanternOn = state.LanternOn, LastTransaction = state.LastTransaction, LastReceipt = state.LastReceipt };
            Persist(id, empty); Records[ServerSelectedIds[id]] = empty; ServerStates[id] = empty; Snapshot(0, id, empty);
            // Items are spread in rows of three, 0.15 apart, one unit above the position. Example:
            // index 4 gives an offset of (0.15, 1, 0.15).
            for (int i = 0; i < dropped.Length; i++) ItemDrop.DropItem(dropped[i], 1, position + Vector3.up + new Vector3(i % 3 * 0.15f, 0, i / 3 * 0.15f), Quaternion.identity);
        }

        /// <summary>
        /// A Harmony prefix on game shutdown. It flushes pending writes before and after applying
        /// the logout policy.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
        private static class LogoutPolicy
        {
            private static void Prefix()
            {
                Persistence.Flush();
                if (Plugin.KeepOnLogout.Value) return;
                // Only a host drops the contents of every tracked player, and then clears the
                // local player-level saved state.
                if (ZNet.instance && ZNet.instance.IsServer() && ZNetScene.instance)
                    foreach (var player in Online.ToArray()) DropContents(player.Key, player.Value.Position);
                if (Player.m_localPlayer) Player.m_localPlayer.m_customData[SaveKey] = new BeltInventory().Encode();
                Persistence.Flush();
            }
        }
    }
}
