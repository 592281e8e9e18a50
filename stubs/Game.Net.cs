// Stand-in for Valheim's network layer (ZNet, ZDO, ZDOID, ZDOVars, ZPackage, ZNetView, ZNetScene): peers in one process, RPCs queued per frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class ZNet
{
    public static ZNet instance;
    public static long CurrentPeer;
    public long m_worldUID;
    public List<long> m_peers = new List<long>();
    public Dictionary<long, string> m_peerNames = new Dictionary<long, string>();
    public uint m_nextZdoId;
    readonly List<(long target, long sender, ZDOID zdo, string method, object[] args)> m_queue = new();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static ZNet CreateForWorld(long worldUID, string localName = "local")
    {
        var go = new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(Game));
        var net = go.GetComponent<ZNet>();
        instance = net; ZNetScene.instance = go.GetComponent<ZNetScene>(); ZoneSystem.instance = go.GetComponent<ZoneSystem>(); Game.instance = go.GetComponent<Game>();
        net.m_worldUID = worldUID;
        CurrentPeer = net.AddPeer(localName);
        return net;
    }

    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// GetUID returns CurrentPeer, which RunAs swaps, so it gives whichever peer the code is
    /// currently running as rather than one fixed local session ID.
    /// </summary>
    public static long GetUID() => CurrentPeer;
    public static long LocalPeer => instance && instance.m_peers.Count > 0 ? instance.m_peers[0] : 0;

    public long AddPeer(string name)
    {
        long id = m_peers.Count + 1;
        m_peers.Add(id); m_peerNames[id] = name;
        return id;
    }

    public long GetPeer(string name) => m_peerNames.FirstOrDefault(p => string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase)).Key;

    public static Player GetPlayer(long peer) => Player.GetAllPlayers().FirstOrDefault(p => p && p.GetComponent<ZNetView>() is { } v && v.IsValid() && v.GetZDO().GetOwner() == peer);

    public static void RunAs(long peer, Action action)
    {
        long peerBefore = CurrentPeer; var playerBefore = Player.m_localPlayer;
        CurrentPeer = peer; Player.m_localPlayer = GetPlayer(peer);
        try { action(); }
        finally { CurrentPeer = peerBefore; Player.m_localPlayer = playerBefore; }
    }

    /// <summary>
    /// A call aimed at the current peer runs at once on the same view, while calls to other peers
    /// wait in the queue until DeliverRpcs runs. There is no network between them, and ZPackage and
    /// byte[] arguments are copied first.
    /// </summary>
    public void Send(long target, ZNetView view, string method, object[] args)
    {
        args = (args ?? Array.Empty<object>()).Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a is byte[] b ? (object)b.ToArray() : a).ToArray();
        if (target == CurrentPeer) { view.HandleRPC(CurrentPeer, method, args); return; }
        m_queue.Add((target, CurrentPeer, view.GetZDO().m_uid, method, args));
    }

    public static void DeliverRpcs()
    {
        if (!instance) return;
        var batch = instance.m_queue.ToArray();
        instance.m_queue.Clear();
        foreach (var r in batch)
            RunAs(r.target, () =>
            {
                var view = ZNetScene.instance ? ZNetScene.instance.FindView(r.zdo) : null;
                if (view) view.HandleRPC(r.sender, r.method, r.args);
            });
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        // This is a single-pass multiply-by-33 xor hash, which differs from the game's two-lane
        // string hash, so values made here won't match hashes the game itself stores.
        unchecked { int h = 5381; foreach (char c in s) h = (h * 33) ^ c; return h; }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode(), s_queued = "queued".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode(),
        s_cheatedQueued = "cheatedQueued".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_creator = "creator".GetStableHashCode(),
        s_enabled = "enabled".GetStableHashCode(), s_permitted = "permitted".GetStableHashCode(), s_ownerName = "ownerName".GetStableHashCode(),
        s_owner = "owner".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public uint DataRevision;
    readonly Dictionary<int, int> m_ints = new();
    readonly Dictionary<int, float> m_floats = new();
    readonly Dictionary<int, string> m_strings = new();
    readonly Dictionary<int, long> m_longs = new();

    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }
    public bool IsValid() => !m_uid.IsNone();
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) { m_owner = owner; DataRevision++; }
    public bool IsOwner() => m_owner == ZNet.CurrentPeer;

    static T Get<T>(Dictionary<int, T> d, int k, T def) => d.TryGetValue(k, out var v) ? v : def;
    void Put<T>(Dictionary<int, T> d, int k, T v) { d[k] = v; DataRevision++; }

    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(m_longs, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
}

public partial class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_writer.Flush(); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public partial class ZNetView
{
    public ZDO m_zdo;
    Dictionary<string, Action<long, object[]>> m_functions;

    void Awake()
    {
        m_functions = new Dictionary<string, Action<long, object[]>>();
        m_zdo = null;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(this, ZNet.CurrentPeer);
    }
    void OnDestroy() { if (ZNetScene.instance && m_zdo != null) ZNetScene.instance.RemoveInstance(this); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Unregister(string name) => m_functions?.Remove(name);

    public void InvokeRPC(string method, params object[] parameters) { if (IsValid() && ZNet.instance) ZNet.instance.Send(m_zdo.GetOwner(), this, method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { if (IsValid() && ZNet.instance) ZNet.instance.Send(targetID, this, method, parameters); }

    public void HandleRPC(long sender, string method, object[] args)
    {
        if (m_functions == null || !m_functions.TryGetValue(method, out var f)) return;
        try { f(sender, args); }
        catch (Exception e) { Console.Error.WriteLine("RPC " + method + " failed: " + e); }
    }
}

public partial class ZNetScene
{
    public static ZNetScene instance;
    public Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    void Awake() { instance = this; m_instances = new Dictionary<ZDOID, ZNetView>(); }
    void OnDestroy() { if (instance == this) instance = null; }

    public void AddInstance(ZNetView view, long owner)
    {
        // Each view gets a brand-new ZDO with the next counter value, owned by the peer current at
        // Awake. Nothing is kept or reloaded, unlike the game, where ZDOs come from its ZDO
        // manager and persist with the world.
        uint id = ZNet.instance ? ++ZNet.instance.m_nextZdoId : (uint)(m_instances.Count + 1);
        view.m_zdo = new ZDO(new ZDOID(owner, id), owner);
        m_instances[view.m_zdo.m_uid] = view;
    }
    public void RemoveInstance(ZNetView view) { if (m_instances.TryGetValue(view.m_zdo.m_uid, out var v) && v == view) m_instances.Remove(view.m_zdo.m_uid); }
    public ZNetView FindView(ZDOID id) => m_instances.TryGetValue(id, out var v) && v ? v : null;
    public GameObject FindInstance(ZDOID id) { var v = FindView(id); return v ? v.gameObject : null; }
}
