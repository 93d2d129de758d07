// Stand-in for the game's networking classes (ZPackage, ZDOID, ZDO, ZDOMan, ZNet, ZNetPeer, ZNetView, ZNetScene,
// ZRoutedRpc, ZSyncTransform, ZInput), which can't be had here. One process hosts both sides: calls are delivered locally, a package as a fresh copy read from its start.
// Private fields keep the game's names, since the mod reads them by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Strings become int keys here, and the same keys index object values, prefab lookups and handler
/// tables. ZDOMan is the static registry that ZDO ownership checks and ZNetScene lookups go
/// through, so it has to be constructed before any ZNetView wakes; a view that wakes earlier gets
/// no object. ZNetView and ZRoutedRpc pass each call straight to the handler registered under the
/// hashed name, with no network in between.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
}

public class ZDO
{
    /// <summary>
    /// Values of every type share one table keyed by hash. Setting a key with a different type
    /// replaces the old value, and a typed getter returns its default when the stored value has
    /// another type. The game keeps a separate table for each type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    public ZDOID m_uid;
    public bool Persistent = true;
    public ZDO(ZDOID uid) { m_uid = uid; }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public long GetOwner() => ZDOMan.instance?.Owners.GetValueOrDefault(m_uid) ?? 0L;
    public void SetOwner(long owner) { if (ZDOMan.instance != null) ZDOMan.instance.Owners[m_uid] = owner; }
    public bool HasOwner() => GetOwner() != 0L;
    public bool IsOwner() => GetOwner() == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, Quaternion value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
    public void Set(int hash, int value, bool okForNotOwner) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(int hash, Quaternion value) => m_values[hash] = value;
    public void Set(int hash, ZDOID value) => m_values[hash] = value;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    private bool TryGet<T>(int hash, out T value)
    {
        bool found = m_values.TryGetValue(hash, out object v) && v is T;
        value = found ? (T)v : default;
        return found;
    }
    public bool GetInt(int hash, out int value) => TryGet(hash, out value);
    public bool GetLong(int hash, out long value) => TryGet(hash, out value);
    public bool GetFloat(int hash, out float value) => TryGet(hash, out value);
    public bool GetBool(int hash, out bool value) => TryGet(hash, out value);
    public bool GetString(int hash, out string value) => TryGet(hash, out value);
    public bool GetVec3(int hash, out Vector3 value) => TryGet(hash, out value);
    internal bool Has(ZDOExtraData.Type type, int hash) => m_values.TryGetValue(hash, out object v) && type switch
    {
        ZDOExtraData.Type.Float => v is float,
        ZDOExtraData.Type.Vec3 => v is Vector3,
        ZDOExtraData.Type.Quat => v is Quaternion,
        ZDOExtraData.Type.Int => v is int,
        ZDOExtraData.Type.Long => v is long,
        ZDOExtraData.Type.String => v is string,
        ZDOExtraData.Type.ByteArray => v is byte[],
        _ => false
    };
}

// Finds stored objects by which keys they carry.
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() : ZDOMan.instance.AllZDOs().Where(z => z.Has(type, hash)).Select(z => z.m_uid).ToList();
}

// Hashes of the keys objects are stored under.
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal readonly Dictionary<ZDOID, long> Owners = new Dictionary<ZDOID, long>();
    private uint m_nextUid = 1;
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    internal IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.GetValueOrDefault(id);
    public void DestroyZDO(ZDO zdo) { m_objectsByID.Remove(zdo.m_uid); Owners.Remove(zdo.m_uid); }
    /// <summary>
    /// Empty in this stub; in the game this sends the object to peers at once.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool IsReady() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool m_isServer = true;
    private bool m_isDedicated;
    private World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly DateTime m_startTime = DateTime.UtcNow;
    private void Awake() => instance = this;
    public void Setup(bool isServer, bool isDedicated, World world) { m_isServer = isServer; m_isDedicated = isDedicated; m_world = world; }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public long GetUID() => ZDOMan.GetSessionID();
    // The game's clock runs with the engine's, which a host steps.
    public DateTime GetTime() => m_startTime.AddSeconds(Time.timeAsDouble);
    public double GetTimeSeconds() => Time.timeAsDouble;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;
    private IDictionary m_functions = new Dictionary<int, Action<long, object[]>>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // The ZDO names the prefab, as the game's does: a clone's name less its "(Clone)".
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", string.Empty).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s, (T)a[0], (U)a[1]));
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // targetID is ignored: the handler runs here, with this session as sender, where the game
        // sends the call to the peer it names.
        if (m_functions[method.GetStableHashCode()] is Action<long, object[]> handler) handler(ZDOMan.GetSessionID(), parameters);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    public void Destroy() { ZNetScene.instance?.Destroy(gameObject); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;
    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);
    public void AddNonNetViewPrefab(GameObject prefab) { m_nonNetViewPrefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null ? m_instances.GetValueOrDefault(zdo) : null;
    internal int CountInstances(GameObject prefab, Vector3 center, float range)
    {
        int hash = Utils.GetPrefabName(prefab).GetStableHashCode();
        return m_instances.Count(pair => pair.Value && pair.Key.GetPrefab() == hash && Vector3.Distance(pair.Value.transform.position, center) <= range);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null) { m_instances.Remove(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private IDictionary m_functions = new Dictionary<int, Action<long, object[]>>();
    private long m_id;
    private long m_serverId;
    public ZRoutedRpc(long id, long serverId) { m_id = id; m_serverId = serverId; instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => m_serverId;
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (Action<long, object[]>)((s, a) => f(s, (T)a[0], (U)a[1]));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Calls for any other peer are dropped. A call that runs gets this instance's own id as
        // sender, whoever made it, where the game routes a call through the server to the peer it
        // names.
        if (targetPeerID != Everybody && targetPeerID != m_id && targetPeerID != m_serverId) return;
        // A package arrives as the bytes that were sent, read from their start.
        if (m_functions[methodName.GetStableHashCode()] is Action<long, object[]> handler) handler(m_id, parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray());
    }
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
}

/// <summary>
/// Empty in this stub; the game's component keeps the object's transform in step across peers.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

public static class ZInput
{
    private static readonly HashSet<string> s_down = new HashSet<string>();
    public static void SetButton(string name, bool down) { if (down) s_down.Add(name); else s_down.Remove(name); }
    public static bool GetButton(string name) => s_down.Contains(name);
    /// <summary>
    /// Reports a held button on every frame it is held, where the game's reports only the frame it
    /// went down.
    /// </summary>
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_down.Contains(key.ToString());
    /// <summary>
    /// Like GetButtonDown, this is true for as long as the key is held, not only on the frame it is
    /// pressed.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key.ToString());
}

// The world a session runs in.
public class World
{
    public string m_name = string.Empty;
    public long m_uid;
}
