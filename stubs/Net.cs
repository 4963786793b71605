/*
 * Stand-in for the game's network and world objects, not the game: ZNet keeps the world and its
 * game time and saves the world's objects to worlds/NAME.db; ZDOMan holds the objects (ZDOs, typed
 * values by hash) and finds them by zone; ZNetScene keeps the prefabs and an instance for each
 * object; ZRoutedRpc hands packages to the handlers registered for them, on the main thread in the
 * frame loop. A dedicated server listens on a port of 127.0.0.1 and players connect to it; the
 * server routes each call to its target (0: everyone) and tells a joining player the world and time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>A world: its name and the uid kept in worlds/NAME.fwl.</summary>
public class World
{
    public string m_name;
    public long m_uid;

    public static World GetOrCreate(string name)
    {
        var path = Path.Combine(Utils.GetSaveDataPath(), "worlds", name + ".fwl");
        if (File.Exists(path)) return new World { m_name = name, m_uid = long.Parse(File.ReadAllText(path).Trim()) };
        var world = new World { m_name = name, m_uid = Random.Shared.NextInt64(1, long.MaxValue) };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, world.m_uid.ToString());
        return world;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world being played, chosen before ZNet wakes.</summary>
    public static World World { get; set; }
    static bool s_dedicated;
    static int s_listenPort, s_connectPort;
    const int DbVersion = 1;
    double m_netTime = 3600.0;
    TcpListener m_listener;
    internal readonly List<ZPeer> m_peers = new();

    /// <summary>The host chooses before ZNet wakes: a dedicated server listening on a port, or a player connecting to one.</summary>
    public static void SetDedicated(bool dedicated, int port = 0) { s_dedicated = dedicated; s_listenPort = port; }
    public static void SetConnect(int port) => s_connectPort = port;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZRoutedRpc();
        new ZDOMan();
        if (s_connectPort > 0) Connect();
        else if (World != null && File.Exists(DbPath)) Load();
        if (s_dedicated && s_listenPort > 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, s_listenPort);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            Console.WriteLine($"[Server] listening on 127.0.0.1:{s_listenPort}.");
        }
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        m_listener?.Stop();
        lock (m_peers) foreach (var peer in m_peers) peer.Close();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    /// <summary>Each player says its session id; the server answers with its own, the world and the time.</summary>
    void Accept()
    {
        try
        {
            while (true)
            {
                var peer = new ZPeer(m_listener.AcceptTcpClient());
                peer.m_uid = peer.m_reader.ReadInt64();
                lock (peer.m_writer)
                {
                    peer.m_writer.Write(ZDOMan.GetSessionID());
                    peer.m_writer.Write(World.m_name);
                    peer.m_writer.Write(World.m_uid);
                    peer.m_writer.Write(m_netTime);
                }
                lock (m_peers) m_peers.Add(peer);
                Console.WriteLine($"[Server] peer {peer.m_uid} connected.");
                peer.Start(this);
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException) { }
    }

    void Connect()
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                var peer = new ZPeer(new TcpClient("127.0.0.1", s_connectPort));
                peer.m_writer.Write(ZDOMan.GetSessionID());
                peer.m_uid = peer.m_reader.ReadInt64();
                World = new World { m_name = peer.m_reader.ReadString(), m_uid = peer.m_reader.ReadInt64() };
                m_netTime = peer.m_reader.ReadDouble();
                m_peers.Add(peer);
                peer.Start(this);
                Console.WriteLine($"[Game] connected to the server on 127.0.0.1:{s_connectPort}.");
                return;
            }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    internal bool IsServer() => m_listener != null;

    void Update()
    {
        m_netTime += Time.deltaTime;
        ZRoutedRpc.instance?.Dispatch();
    }

    public bool IsDedicated() => s_dedicated;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    string DbPath => Path.Combine(Utils.GetSaveDataPath(), "worlds", World.m_name + ".db");

    /// <summary>Writes the game time and every object of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // A player on a server keeps no world of its own.
        if (World == null || s_connectPort > 0) return;
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
        using (var w = new BinaryWriter(File.Create(DbPath)))
        {
            w.Write(DbVersion);
            w.Write(m_netTime);
            ZDOMan.instance.Save(w);
        }
        Console.WriteLine($"[World] saved {World.m_name}: {ZDOMan.instance.m_objects.Count} objects.");
    }

    void Load()
    {
        using var r = new BinaryReader(File.OpenRead(DbPath));
        if (r.ReadInt32() != DbVersion) return;
        m_netTime = r.ReadDouble();
        ZDOMan.instance.Load(r);
    }
}

/// <summary>How far round a zone objects are found: zones within area, and beyond it distantArea more.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public class ZDO
{
    public int m_prefab;
    public Vector3 m_position;
    readonly Dictionary<int, object> m_values = new();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void Set(int hash, object value) => m_values[hash] = value;

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    internal void Write(BinaryWriter w)
    {
        w.Write(m_prefab);
        w.Write(m_position.x); w.Write(m_position.y); w.Write(m_position.z);
        w.Write(m_values.Count);
        foreach (var (hash, value) in m_values)
        {
            w.Write(hash);
            switch (value)
            {
                case int i: w.Write((byte)0); w.Write(i); break;
                case long l: w.Write((byte)1); w.Write(l); break;
                case float f: w.Write((byte)2); w.Write(f); break;
                case bool b: w.Write((byte)3); w.Write(b); break;
                case byte[] a: w.Write((byte)4); w.Write(a.Length); w.Write(a); break;
                default: w.Write((byte)5); w.Write(value.ToString()); break;
            }
        }
    }

    internal static ZDO Read(BinaryReader r)
    {
        var zdo = new ZDO { m_prefab = r.ReadInt32(), m_position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
        for (var n = r.ReadInt32(); n > 0; n--)
        {
            var hash = r.ReadInt32();
            zdo.m_values[hash] = r.ReadByte() switch
            {
                0 => r.ReadInt32(),
                1 => r.ReadInt64(),
                2 => r.ReadSingle(),
                3 => r.ReadBoolean(),
                4 => r.ReadBytes(r.ReadInt32()),
                _ => (object)r.ReadString(),
            };
        }
        return zdo;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = Random.Shared.NextInt64(1, long.MaxValue);
    public readonly List<ZDO> m_objects = new();

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_prefab = prefab, m_position = position };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);

    /// <summary>Objects in the zones within the area round the sector; those just beyond go to distant.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objects)
        {
            var zone = ZoneSystem.GetZone(zdo.m_position);
            var d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d <= distance.m_area) sectorObjects.Add(zdo);
            else if (d <= distance.m_area + distance.m_distantArea)
                (distantSectorObjects ?? (distance.m_includeDistant ? sectorObjects : null))?.Add(zdo);
        }
    }

    /// <summary>Adds the objects of a prefab, a hundred a call from index on; true once all are in.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        var hash = prefab.GetStableHashCode();
        var end = Math.Min(index + 100, m_objects.Count);
        for (; index < end; index++)
            if (m_objects[index].m_prefab == hash) zdos.Add(m_objects[index]);
        return index >= m_objects.Count;
    }

    internal void Save(BinaryWriter w)
    {
        w.Write(m_objects.Count);
        foreach (var zdo in m_objects) zdo.Write(w);
    }

    internal void Load(BinaryReader r)
    {
        for (var n = r.ReadInt32(); n > 0; n--) m_objects.Add(ZDO.Read(r));
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
}

/// <summary>The prefabs, and an instance of each object; a picked pickable grows back in time.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    readonly Dictionary<ZDO, GameObject> m_instances = new();
    float m_nextRespawn;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var go) ? go : null;

    /// <summary>Takes an object out of the world, with its instance.</summary>
    public void Destroy(ZDO zdo)
    {
        if (m_instances.Remove(zdo, out var go)) Destroy(go);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    void Update()
    {
        var zdos = ZDOMan.instance?.m_objects;
        if (zdos == null) return;
        var proxy = "LocationProxy".GetStableHashCode();
        foreach (var zdo in zdos.Where(z => !m_instances.ContainsKey(z)).ToList())
        {
            // A location proxy's instance is the location itself.
            var prefab = zdo.m_prefab == proxy
                ? ZoneSystem.instance?.m_locations.FirstOrDefault(l => l.Hash == zdo.GetInt(ZDOVars.s_location))?.m_prefab.m_asset
                : GetPrefab(zdo.m_prefab);
            if (prefab == null) continue;
            var go = Instantiate(prefab);
            go.transform.position = zdo.m_position;
            m_instances[zdo] = go;
        }
        if (Time.time < m_nextRespawn || ZNet.instance == null) return;
        m_nextRespawn = Time.time + 1f;
        var now = ZNet.instance.GetTime().Ticks;
        foreach (var (zdo, go) in m_instances)
        {
            var pickable = go.GetComponent<Pickable>();
            if (pickable != null && pickable.m_respawnTimeMinutes > 0f && zdo.GetBool(ZDOVars.s_picked)
                && now >= zdo.GetLong(ZDOVars.s_pickedTime) + (long)(pickable.m_respawnTimeMinutes * 60 * TimeSpan.TicksPerSecond))
                zdo.Set(ZDOVars.s_picked, false);
        }
    }
}

public class ZPackage
{
    readonly byte[] m_data;
    public ZPackage(byte[] data) { m_data = data; }
    public byte[] GetArray() => m_data;
}

/// <summary>A connection to another process: frames of sender, target, method and data.</summary>
sealed class ZPeer
{
    public long m_uid;
    readonly TcpClient m_client;
    public readonly BinaryReader m_reader;
    public readonly BinaryWriter m_writer;

    public ZPeer(TcpClient client)
    {
        m_client = client;
        m_reader = new BinaryReader(client.GetStream());
        m_writer = new BinaryWriter(client.GetStream());
    }

    public void Start(ZNet net) => new Thread(() => Read(net)) { IsBackground = true }.Start();

    void Read(ZNet net)
    {
        try
        {
            while (true)
            {
                var call = new ZRoutedRpc.Call(m_reader.ReadInt64(), m_reader.ReadInt64(), m_reader.ReadString(), m_reader.ReadBytes(m_reader.ReadInt32()), this);
                ZRoutedRpc.instance?.m_incoming.Enqueue(call);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        lock (net.m_peers) net.m_peers.Remove(this);
        Console.WriteLine($"[Net] peer {m_uid} left.");
    }

    public void Send(ZRoutedRpc.Call call)
    {
        try
        {
            lock (m_writer)
            {
                m_writer.Write(call.Sender);
                m_writer.Write(call.Target);
                m_writer.Write(call.Method);
                m_writer.Write(call.Data.Length);
                m_writer.Write(call.Data);
                m_writer.Flush();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    public void Close() => m_client.Close();
}

/// <summary>
/// Routed calls: a target of 0 reaches every peer and this one, a peer's id that peer. A player
/// sends everything to the server, which routes it on.
/// </summary>
public class ZRoutedRpc
{
    internal sealed record Call(long Sender, long Target, string Method, byte[] Data, ZPeer From);

    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();
    internal readonly ConcurrentQueue<Call> m_incoming = new();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) where T : class
        => m_functions[name] = (sender, pkg) => f(sender, pkg as T);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
        => Route(new Call(ZDOMan.GetSessionID(), target, method, ((ZPackage)parameters[0]).GetArray(), null));

    /// <summary>Hands a call to this process's handlers and to the peers it is meant for.</summary>
    void Route(Call call)
    {
        var self = ZDOMan.GetSessionID();
        if (call.Target == 0L || call.Target == self) m_incoming.Enqueue(call with { From = null });
        if (call.Target == self || ZNet.instance == null) return;
        List<ZPeer> peers;
        lock (ZNet.instance.m_peers) peers = ZNet.instance.m_peers.ToList();
        foreach (var peer in peers)
            if (peer != call.From && (!ZNet.instance.IsServer() || call.Target == 0L || call.Target == peer.m_uid))
                peer.Send(call);
    }

    /// <summary>Hands the calls received since the last frame to their handlers; a server routes them on.</summary>
    internal void Dispatch()
    {
        while (m_incoming.TryDequeue(out var call))
        {
            if (call.From != null && ZNet.instance != null && ZNet.instance.IsServer()) { Route(call); continue; }
            if (m_functions.TryGetValue(call.Method, out var f)) f(call.Sender, new ZPackage(call.Data));
        }
    }
}
