// Stand-in for the game's network layer (global namespace, as the game names it): ZDO, ZNetView,
// ZNet, ZRoutedRpc, ZPackage and ZNetScene. One peer, the host: routed calls reach only its own
// handlers; ZNetScene.Awake fills the Deer and Boar prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => UserID == 0L && ID == 0u;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tamed = ZDO.Hash("tamed");
    public static readonly int s_tamedName = ZDO.Hash("TamedName");
    public static readonly int s_tameTimeLeft = ZDO.Hash("TameTimeLeft");
    public static readonly int s_tameLastFeeding = ZDO.Hash("TameLastFeeding");
    public static readonly int s_level = ZDO.Hash("level");
}

/// <summary>
/// One networked object's values, by int key or by string key through Hash, each kind apart.
/// </summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<(Type, int), object> m_values = new();

    public ZDO(ZDOID uid) => m_uid = uid;

    /// <summary>
    /// FNV-1a over the UTF-16 code units: fixed, so every peer and run agrees.
    /// </summary>
    public static int Hash(string key)
    {
        var hash = 2166136261u;
        foreach (var ch in key)
            hash = (hash ^ ch) * 16777619u;
        return (int)hash;
    }

    public long GetOwner() => m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) => m_owner = uid;

    private T Get<T>(int key, T defaultValue) => m_values.TryGetValue((typeof(T), key), out var value) ? (T)value : defaultValue;
    private void Put<T>(int key, T value) => m_values[(typeof(T), key)] = value!;

    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => Get(Hash(key), defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(Hash(key), defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(Hash(key), defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(Hash(key), defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(Hash(key), defaultValue);
    public Vector3 GetVec3(string key, Vector3 defaultValue) => Get(Hash(key), defaultValue);
    public void Set(int key, bool value) => Put(key, value);
    public void Set(int key, int value) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(string key, bool value) => Put(Hash(key), value);
    public void Set(string key, int value) => Put(Hash(key), value);
    public void Set(string key, long value) => Put(Hash(key), value);
    public void Set(string key, float value) => Put(Hash(key), value);
    public void Set(string key, string value) => Put(Hash(key), value);
    public void Set(string key, Vector3 value) => Put(Hash(key), value);
}

public sealed class ZNetView : MonoBehaviour
{
    private static uint s_nextId;
    private ZDO? m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++s_nextId));
        m_zdo.SetOwner(ZNet.GetUID());
        ZNetScene.instance?.m_instances.Add(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO() => m_zdo!;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo?.SetOwner(ZNet.GetUID());
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_server;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    private static readonly long s_uid = System.Random.Shared.NextInt64(1L, long.MaxValue);
    private static readonly DateTime s_worldStart = new(2026, 1, 1);

    /// <summary>
    /// The host is the server; a test makes this peer a client, with the server among m_peers.
    /// </summary>
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public static long GetUID() => s_uid;
    public ZNetPeer? GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(peer => peer.m_server);
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    public ZRoutedRpc() => instance = this;

    /// <summary>
    /// The package is cast to T, so any T but ZPackage fails with InvalidCastException when called;
    /// the game's Register reads the parameter out of the package instead.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) => m_functions[name] = (sender, package) => handler(sender, (T)(object)package);

    /// <summary>
    /// Target 0 (everybody) or this peer's uid reaches the local handler, which reads the package
    /// from its start; no other peer is connected.
    /// </summary>
    public void InvokeRoutedRPC(long target, string name, ZPackage package)
    {
        if ((target == 0L || target == ZNet.GetUID()) && m_functions.TryGetValue(name, out var handler))
            handler(ZNet.GetUID(), new ZPackage(package.GetArray()));
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(string value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // Only these two prefabs exist here, and the deer gets no Tameable; the game's scene holds
        // every networked prefab.
        var deer = Creature<AnimalAI>("Deer", 2f, 7f, 50f);
        var boar = Creature<MonsterAI>("Boar", 1.5f, 5f, 60f);
        var tameable = boar.AddComponent<Tameable>();
        tameable.m_fedDuration = 600f;
        tameable.m_tamingTime = 1800f;
        m_prefabs.Add(deer);
        m_prefabs.Add(boar);
    }

    private static GameObject Creature<TAi>(string name, float speed, float runSpeed, float health) where TAi : BaseAI, new()
    {
        var prefab = new GameObject(name, false);
        prefab.AddComponent<ZNetView>();
        var character = prefab.AddComponent<Character>();
        character.m_speed = character.m_walkSpeed = speed;
        character.m_runSpeed = runSpeed;
        character.m_health = health;
        prefab.AddComponent<TAi>();
        return prefab;
    }

    public GameObject? GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
    public GameObject? FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) ? view.gameObject : null;
    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
}
