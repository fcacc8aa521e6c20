// Stand-in for Valheim's networking: packages, ZDOs, peers and routed RPCs of a listen server whose player hosts the world.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Runs Valheim's networking inside one process. ZNet's Awake reads the world uid from a local
/// file, or creates and saves a random one, then gives ZDOMan and ZRoutedRpc the same random
/// session id. ZDOs made by ZNetView are therefore owned by that id. Routed calls aimed at it or at
/// everybody run the registered handler directly, while copies for listed peers are just appended
/// to their ZRpc.m_sent lists instead of going over a network.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked { int hash = (int)2166136261; foreach (char c in str) hash = (hash ^ c) * 16777619; return hash; }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { var name = gameObject.name; int end = name.IndexOfAny(new[] { '(', ' ' }); return end < 0 ? name : name[..end]; }
}

public record struct Vector2i(int x, int y);

public readonly record struct ZDOID(long UserID, uint ID) { public static readonly ZDOID None = default; }

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int GetPos() => (int)m_stream.Position;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_dead = "dead".GetStableHashCode(), s_utilityItem = "UtilityItem".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    readonly int m_prefab;
    Vector3 m_position;
    readonly Dictionary<int, long> m_values = new();
    public ZDO(ZDOID uid, long owner, int prefab, Vector3 position) { m_uid = uid; m_owner = owner; m_prefab = prefab; m_position = position; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out var value) ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => (int)GetLong(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetLong(hash, defaultValue ? 1 : 0) != 0;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid;
    readonly Dictionary<ZDOID, ZDO> m_objects = new();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) { var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), m_sessionID, prefabHash, position); m_objects[zdo.m_uid] = zdo; return zdo; }
    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public interface ISocket { string GetHostName(); }

public class ZSocket2 : ISocket
{
    readonly string m_host;
    public ZSocket2(string host) { m_host = host; }
    public string GetHostName() => m_host;
}

// A peer's connection; what the server sends over it is kept in m_sent.
public class ZRpc
{
    readonly ISocket m_socket;
    public readonly List<(string Method, ZPackage Package)> m_sent = new();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZDOID m_characterID;
    public ZNetPeer(long uid, ISocket socket) { m_uid = uid; m_rpc = new ZRpc(socket); }
    public bool IsReady() => true;
}

// The world's server. The world's uid is kept in worlds_local/<name>.fwl so that a new start finds the same world.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new();
    long m_worldUID;
    void Awake()
    {
        instance = this;
        var file = Path.GetFullPath(Path.Combine("worlds_local", "Midgard.fwl"));
        if (File.Exists(file)) m_worldUID = BitConverter.ToInt64(File.ReadAllBytes(file));
        else { m_worldUID = System.Random.Shared.NextInt64(1, long.MaxValue); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, BitConverter.GetBytes(m_worldUID)); }
        long session = System.Random.Shared.NextInt64(1, long.MaxValue);
        new ZDOMan(session);
        new ZRoutedRpc(session);
    }
    void OnDestroy() { instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null; }
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Fixed to true in this stub, unlike Valheim, where a client connected to someone else's
    /// server gets false.
    /// </summary>
    public bool IsServer() => true;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly long m_id;
    readonly Dictionary<string, Delegate> m_functions = new();
    public ZRoutedRpc(long id) { m_id = id; instance = this; }
    public long GetServerPeerID() => m_id;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = ((ZPackage)parameters[0]).GetArray();
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(m_id, methodName, new ZPackage(data));
        foreach (var peer in ZNet.instance.m_peers)
            if (targetPeerID == peer.m_uid || targetPeerID == Everybody) peer.m_rpc.m_sent.Add((methodName, new ZPackage(data)));
    }
    public void HandleRoutedRPC(long sender, string methodName, ZPackage package)
    {
        if (m_functions.TryGetValue(methodName, out var function)) function.DynamicInvoke(sender, package);
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() { if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode()); }
    void OnDestroy() { if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs;
    void Awake() { instance = this; m_prefabs = Content.Build(transform); }
    void OnDestroy() => instance = null;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);
}
