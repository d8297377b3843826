// Stand-in for the network library (Unity.Netcode): the manager, and the TCP link between two processes on 127.0.0.1.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode;

// Wire: each frame is an int32 little-endian body length, then the body: one Kind byte and its fields,
// written with FastBufferWriter. The sender of a Named frame is the connection it came in on.
public class NetworkManager : MonoBehaviour
{
    enum Kind : byte { Hello = 1, Spawn, Despawn, Owner, Ready, Named }

    public static NetworkManager Singleton { get; private set; }
    public const ulong ServerClientId = 0;

    // Host only: network object ids, never reused in this process, so a stale id never finds a new object.
    static ulong s_lastObjectId;
    static readonly byte[] Joined = new byte[0];

    [NonSerialized] bool _host, _listening, _ready;
    [NonSerialized] ulong _localId, _lastClient;
    [NonSerialized] List<ulong> _ids;
    [NonSerialized] List<Peer> _peers;
    [NonSerialized] Peer _server;
    [NonSerialized] TcpListener _listener;
    // One queue per session; reader threads of an ended session push into a queue nobody reads.
    [NonSerialized] ConcurrentQueue<(Peer peer, byte[] body)> _queue;
    [NonSerialized] NetworkSpawnManager _spawn;
    [NonSerialized] NetworkConfig _config;

    /// <summary>
    /// The stub has no StartServer, so only a host is ever a server here; Unity.Netcode can also
    /// run as a dedicated server with no local client.
    /// </summary>
    public bool IsServer => _listening && _host;
    public bool IsListening => _listening;
    public bool IsConnectedClient => _listening && (_host || _ready);
    public ulong LocalClientId => _localId;
    public IReadOnlyList<ulong> ConnectedClientsIds => _ids ??= new();
    [field: NonSerialized] public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager => _spawn ??= new();
    public NetworkConfig NetworkConfig { get => _config ??= new(); set => _config = value; }

    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    void Awake() => Singleton = this;

    void OnDestroy()
    {
        Shutdown();
        if (ReferenceEquals(Singleton, this)) Singleton = null;
    }

    public void AddNetworkPrefab(GameObject prefab)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (!NetworkConfig.Prefabs.Prefabs.Any(p => p != null && p.Prefab == prefab))
            NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    }

    // ---- sessions ----

    public bool StartHost(int port)
    {
        // Unity.Netcode's StartHost takes no argument and gets its address and port from the
        // transport settings; this stub takes the port as an argument and always listens over TCP
        // on 127.0.0.1.
        if (_listening) return false;
        var listener = new TcpListener(IPAddress.Loopback, port);
        // No ReuseAddress: here it would also let a second host listen on the same port.
        try { listener.Start(); }
        catch (SocketException e) { Debug.LogError($"Cannot host on port {port}: {e.Message}"); return false; }
        Begin(true);
        _listener = listener;
        _ids.Add(ServerClientId);
        var queue = _queue;
        Background(() =>
        {
            try
            {
                // The join is queued before the reader starts, so the id is given before any of the client's frames are handled.
                for (;;) { var peer = new Peer(listener.AcceptTcpClient()); queue.Enqueue((peer, Joined)); peer.Listen(queue); }
            }
            catch (Exception) { } // the listener was stopped
        });
        return true;
    }

    /// <summary>
    /// Unity.Netcode's StartClient also takes no port, and it returns true before the connection is
    /// made, reporting a failure later; this stub connects at once and returns false if the
    /// connection is refused.
    /// </summary>
    public bool StartClient(int port)
    {
        if (_listening) return false;
        var tcp = new TcpClient();
        try { tcp.Connect(IPAddress.Loopback, port); }
        catch (SocketException e) { tcp.Dispose(); Debug.LogError($"Cannot join port {port}: {e.Message}"); return false; }
        Begin(false);
        _server = new Peer(tcp) { Id = ServerClientId };
        _peers.Add(_server);
        _server.Listen(_queue);
        Pace();
        return true;
    }

    void Begin(bool host)
    {
        _host = host;
        _listening = true;
        _ready = false;
        _localId = ServerClientId;
        _lastClient = 0;
        _queue = new();
        _peers = new();
        (_ids ??= new()).Clear();
        SpawnManager.SpawnedObjects.Clear();
        CustomMessagingManager = new CustomMessagingManager(this);
    }

    public void Shutdown()
    {
        // Unity.Netcode's Shutdown only marks the shutdown and finishes it later in the frame;
        // this stub closes every connection and despawns every object at once, before it returns.
        if (!_listening) return;
        try { _listener?.Stop(); } catch (Exception) { }
        _listener = null;
        foreach (var p in _peers) p.Close();
        _peers.Clear();
        _server = null;
        _queue = null;
        // Everything spawned belongs to the session, on the host as on a client.
        foreach (var o in SpawnManager.SpawnedObjects.Values.ToList())
            if (o != null) { Unspawn(o); Object.Destroy(o.gameObject); }
        SpawnManager.SpawnedObjects.Clear();
        _listening = _ready = false;
        _ids.Clear();
        _localId = ServerClientId;
        CustomMessagingManager = null;
        Pace();
    }

    // Both processes' clocks keep pace with the wall clock while another process is connected.
    void Pace() => global::StandIn.Engine.Paced = _listening && _peers.Count > 0;

    // ---- frames, handled on the main thread in arrival order ----

    void Update()
    {
        var queue = _queue;
        for (int n = queue?.Count ?? 0; n > 0 && ReferenceEquals(queue, _queue) && queue.TryDequeue(out var f); n--)
        {
            try { Handle(f.peer, f.body); }
            catch (Exception e) { Debug.LogError($"Network frame from {(f.peer?.Id.ToString() ?? "here")}: {e}"); }
        }
    }

    void Handle(Peer peer, byte[] body)
    {
        if (peer != null && body == null) { Dropped(peer); return; }
        if (peer != null && body == Joined) { Join(peer); return; }
        if (peer != null && peer.Gone) return;
        var r = new FastBufferReader(body, Allocator.Temp);
        r.ReadValueSafe(out byte kind);
        if ((Kind)kind == Kind.Named)
        {
            r.ReadValueSafe(out string name);
            CustomMessagingManager?.Handle(name, peer?.Id ?? _localId, r.ReadBytes(r.Length - r.Position).ToArray());
            return;
        }
        if (_host || peer != _server) return; // only the host says the rest
        switch ((Kind)kind)
        {
            case Kind.Hello:
                r.ReadValueSafe(out _localId);
                _ids.Clear();
                _ids.Add(_localId);
                break;
            case Kind.Spawn:
                r.ReadValueSafe(out uint hash); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong owner);
                r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out Quaternion rot);
                SpawnFromHost(hash, id, owner, pos, rot);
                break;
            case Kind.Despawn:
                r.ReadValueSafe(out id); r.ReadValueSafe(out bool destroy);
                if (SpawnManager.SpawnedObjects.TryGetValue(id, out var gone) && gone != null)
                {
                    Unspawn(gone);
                    if (destroy) Object.Destroy(gone.gameObject);
                }
                break;
            case Kind.Owner:
                r.ReadValueSafe(out id); r.ReadValueSafe(out owner);
                if (SpawnManager.SpawnedObjects.TryGetValue(id, out var owned) && owned != null) owned.OwnerClientId = owner;
                break;
            case Kind.Ready:
                _ready = true;
                OnClientConnectedCallback?.Invoke(_localId);
                break;
        }
    }

    // Host: a client connected. It gets its id, then every spawned object, then the word that it is in.
    void Join(Peer peer)
    {
        peer.Id = ++_lastClient;
        _peers.Add(peer);
        peer.Send(Frame(Kind.Hello, w => w.WriteValueSafe(peer.Id)));
        foreach (var o in SpawnManager.SpawnedObjects.Values)
            if (o != null) peer.Send(SpawnFrame(o));
        peer.Send(Frame(Kind.Ready, null));
        _ids.Add(peer.Id);
        Pace();
        OnClientConnectedCallback?.Invoke(peer.Id);
    }

    void Dropped(Peer peer)
    {
        peer.Close();
        if (!_peers.Remove(peer)) return;
        if (!_host)
        {
            // The host is gone, so the session is over here.
            ulong me = _localId;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(me);
            return;
        }
        _ids.Remove(peer.Id);
        Pace();
        // What the client owned goes back to the host, or goes with it unless told not to.
        foreach (var o in SpawnManager.SpawnedObjects.Values.Where(o => o != null && o.OwnerClientId == peer.Id).ToList())
            if (o.DontDestroyWithOwner) ChangeOwnerOnHost(o, ServerClientId); else DespawnOnHost(o, true);
        OnClientDisconnectCallback?.Invoke(peer.Id);
    }

    static byte[] Frame(Kind kind, Action<FastBufferWriter> fill)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
        w.WriteValueSafe((byte)kind);
        fill?.Invoke(w);
        return w.ToArray();
    }

    void ToClients(byte[] body) { foreach (var p in _peers) p.Send(body); }

    // ---- named messages ----

    internal void SendNamed(CustomMessagingManager from, string name, ulong to, byte[] payload)
    {
        if (!_listening || !ReferenceEquals(from, CustomMessagingManager)) return;
        var body = Frame(Kind.Named, w => { w.WriteValueSafe(name); w.WriteBytes(payload); });
        if (!_host && to == ServerClientId) _server.Send(body);
        else if (to == _localId) _queue.Enqueue((null, body));
        else if (_host) _peers.FirstOrDefault(p => p.Id == to)?.Send(body);
        // Otherwise a client addressed another client, which only the host can reach: dropped.
    }

    // ---- spawning ----

    static byte[] SpawnFrame(NetworkObject o) => Frame(Kind.Spawn, w =>
    {
        w.WriteValueSafe(o.PrefabHash); w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(o.OwnerClientId);
        w.WriteValueSafe(o.transform.position); w.WriteValueSafe(o.transform.rotation);
    });

    void Spawned(NetworkObject o, ulong id, ulong owner)
    {
        o.NetworkObjectId = id;
        o.OwnerClientId = owner;
        o.IsSpawned = true;
        SpawnManager.SpawnedObjects[id] = o;
    }

    internal void SpawnOnHost(NetworkObject o)
    {
        Spawned(o, ++s_lastObjectId, ServerClientId);
        ToClients(SpawnFrame(o));
        o.Raise(true);
    }

    void SpawnFromHost(uint hash, ulong id, ulong owner, Vector3 pos, Quaternion rot)
    {
        if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
        GameObject prefab = null;
        foreach (var p in NetworkConfig.Prefabs.Prefabs)
        {
            var n = p?.Prefab != null ? p.Prefab.GetComponent<NetworkObject>() : null;
            if (n != null && n.PrefabHash == hash) { prefab = p.Prefab; break; }
        }
        if (prefab == null) { Debug.LogError($"No network prefab has hash {hash}; object {id} is not spawned here."); return; }
        var go = Object.Instantiate(prefab, pos, rot);
        if (!go.activeSelf) go.SetActive(true);
        var o = go.GetComponent<NetworkObject>();
        Spawned(o, id, owner);
        o.Raise(true);
    }

    void Unspawn(NetworkObject o)
    {
        o.Raise(false);
        o.IsSpawned = false;
        if (SpawnManager.SpawnedObjects.TryGetValue(o.NetworkObjectId, out var had) && ReferenceEquals(had, o))
            SpawnManager.SpawnedObjects.Remove(o.NetworkObjectId);
    }

    internal void DespawnOnHost(NetworkObject o, bool destroy)
    {
        ToClients(Frame(Kind.Despawn, w => { w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(destroy); }));
        Unspawn(o);
        if (destroy) Object.Destroy(o.gameObject);
    }

    internal void ChangeOwnerOnHost(NetworkObject o, ulong owner)
    {
        o.OwnerClientId = owner;
        ToClients(Frame(Kind.Owner, w => { w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(owner); }));
    }

    internal void Destroyed(NetworkObject o)
    {
        if (SpawnManager.SpawnedObjects.TryGetValue(o.NetworkObjectId, out var had) && ReferenceEquals(had, o))
            SpawnManager.SpawnedObjects.Remove(o.NetworkObjectId);
        if (IsServer) ToClients(Frame(Kind.Despawn, w => { w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(true); }));
    }

    // ---- connections ----

    static void Background(ThreadStart run) => new Thread(run) { IsBackground = true, Name = "Netcode stand-in" }.Start();

    sealed class Peer
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        internal ulong Id;
        internal volatile bool Gone;

        internal Peer(TcpClient tcp) { _tcp = tcp; tcp.NoDelay = true; _stream = tcp.GetStream(); }

        // Reads frames until the connection ends, then queues a null body to say so.
        internal void Listen(ConcurrentQueue<(Peer, byte[])> queue) => Background(() =>
        {
            try
            {
                for (;;)
                {
                    int n = BinaryPrimitives.ReadInt32LittleEndian(Read(4));
                    if (n < 1 || n > 64 << 20) throw new InvalidDataException($"bad frame length {n}");
                    queue.Enqueue((this, Read(n)));
                }
            }
            catch (Exception) { }
            queue.Enqueue((this, null));
        });

        byte[] Read(int n)
        {
            var b = new byte[n];
            for (int at = 0; at < n;)
            {
                int got = _stream.Read(b, at, n - at);
                if (got <= 0) throw new EndOfStreamException();
                at += got;
            }
            return b;
        }

        internal void Send(byte[] body)
        {
            if (Gone) return;
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            try { _stream.Write(frame, 0, frame.Length); }
            catch (Exception) { Close(); } // the reader sees the end and reports the drop
        }

        internal void Close() { Gone = true; try { _tcp.Close(); } catch (Exception) { } }
    }
}
