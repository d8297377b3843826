/*
 * Carries every mod message as named messages over Netcode's CustomMessagingManager. Client
 * intents carry only a network object id. The host turns the sender into a player index and passes
 * the intent to HostSide. The host applies its own actions directly and broadcasts results with
 * ToClients, applying each one locally too because sends to itself are skipped. Until a Config
 * arrives, a client sends Hello every 3 seconds; the host answers with its config and the state of
 * each unopened present. State for an item that has not spawned yet is kept in _early until
 * Arrived applies it.
 */
using System;
using System.Collections.Generic;
using Presents.Rules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Presents;

/// <summary>
/// Every multiplayer message in the mod. Clients send intents carrying the item's net ID;
/// the host broadcasts state, hints, openings and results, and replays state to late joiners.
/// </summary>
internal static class Net
{
    /// <summary>
    /// All names share this prefix so they stay apart from other named messages on the same
    /// manager.
    /// </summary>
    private const string P = "Presents.";
    private const string MHello     = P + "Hello";
    private const string MShake     = P + "Shake";
    private const string MOpenStart = P + "OpenStart";
    private const string MOpenCancel= P + "OpenCancel";
    private const string MOpen      = P + "Open";
    private const string MConfig    = P + "Config";
    private const string MState     = P + "State";
    private const string MHint      = P + "Hint";
    private const string MOpening   = P + "Opening";
    private const string MResult    = P + "Result";

    /// <summary>
    /// The most a writer may grow to. The sizes passed to ToHost and ToClient are starting
    /// capacities.
    /// </summary>
    private const int MessageBufferSize = 4096;

    /// <summary>
    /// The manager the handlers are registered on. Tick compares it by reference to notice a new
    /// session.
    /// </summary>
    static CustomMessagingManager _on;
    /// <summary>
    /// Earliest realtime at which the next Hello may be sent.
    /// </summary>
    static float _nextHello;

    internal static NetworkManager NM => NetworkManager.Singleton;

    internal static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;
    internal static bool IsHost => Online && NM.IsServer;

    /// <summary>
    /// The local player's index from playerClientId, or -1 before the game's network manager
    /// exists.
    /// </summary>
    internal static int LocalIdx =>
        GameNetworkManager.Instance != null ? IndexOf(GameNetworkManager.Instance.localPlayerController) : -1;

    // ---- Lifecycle ---------------------------------------------------------

    internal static void Tick()
    {
        if (!Online)
        {
            // Going offline drops cached state and HostKnown, so the next session waits for the
            // host's config again.
            _on = null;
            _early.Clear();
            Options.HostKnown = false;
            return;
        }

        // A different manager instance means a new session with no handlers yet.
        if (!ReferenceEquals(_on, NM.CustomMessagingManager)) Register();

        // Only a connected client that has not yet heard from the host sends Hello. It stops once
        // a Config sets HostKnown.
        if (!NM.IsServer && !Options.HostKnown && NM.IsConnectedClient && StartOfRound.Instance != null
            && Time.realtimeSinceStartup > _nextHello)
        {
            _nextHello = Time.realtimeSinceStartup + 3f;
            // The byte is filler, because the host's Hello handler never reads the payload.
            ToHost(MHello, 1, static w => w.WriteValueSafe((byte)1));
        }
    }

    static void Register()
    {
        _on = NM.CustomMessagingManager;
        _early.Clear();
        Options.HostKnown = false;
        _nextHello = 0f;

        // Each registration goes through FromClient or FromHost, which also check the direction.
        FromClient(MHello,      (s, r) => Hello(s));
        FromClient(MShake,      (s, r) => HostSide.Shake(ReadItem(r), PlayerOf(s)));
        FromClient(MOpenStart,  (s, r) => HostSide.OpenStart(ReadItem(r), PlayerOf(s)));
        FromClient(MOpenCancel, (s, r) => HostSide.OpenCancel(ReadItem(r), PlayerOf(s)));
        FromClient(MOpen,       (s, r) => HostSide.Open(ReadItem(r), PlayerOf(s)));

        FromHost(MConfig, r =>
        {
            r.ReadValueSafe(out float hold);
            r.ReadValueSafe(out float warn);
            // Newer tail fields: an older host's packet simply ends before them.
            bool anywhere = false;
            // TryBeginRead(1) checks that one more byte remains. A shorter packet leaves both
            // flags false instead of failing to read.
            if (r.TryBeginRead(1)) r.ReadValue(out anywhere);
            bool presentsOnly = false;
            if (r.TryBeginRead(1)) r.ReadValue(out presentsOnly);
            Options.FromHost(hold, warn, anywhere, presentsOnly);
        });
        FromHost(MState, r =>
        {
            // Payload: 8 + 2 + 4 + 4 + 4 = 24 bytes, the size WriteState writes.
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ushort look);
            r.ReadValueSafe(out int scrap);
            r.ReadValueSafe(out int opener);
            r.ReadValueSafe(out float elapsed);
            var st = new State { Look = look, Value = scrap, Opener = opener, Already = elapsed };
            var p = Find(id);
            // An unknown id is cached, and a later State for the same id replaces the earlier one.
            if (p != null) Apply(p, st); else _early[id] = st;
        });
        FromHost(MHint, r =>
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out byte hint);
            var p = Find(id);
            if (p != null) p.ApplyHint(player, (ShakeHint)hint);
        });
        FromHost(MOpening, r =>
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out bool on);
            var p = Find(id);
            // Live opening messages carry no elapsed time, so the hold always restarts from zero.
            // Only State replays carry elapsed time.
            if (p != null) p.ApplyOpening(player, on, 0f);
        });
        FromHost(MResult, r =>
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out byte outcome);
            r.ReadValueSafe(out Vector3 at);
            r.ReadValueSafe(out Quaternion rot);
            r.ReadValueSafe(out int player);
            var p = Find(id);
            if (p != null) p.ApplyOpened((Outcome)outcome, at, rot, Player(player));
        });

        // OutcomeNet adds its own handlers to the same manager each time this one is set up.
        OutcomeNet.Register();
    }

    internal static void FromClient(string name, Action<ulong, FastBufferReader> handle) => _on.RegisterNamedMessageHandler(name,
        (s, r) => { if (IsHost) handle(s, r); });

    internal static void FromHost(string name, Action<FastBufferReader> handle) => _on.RegisterNamedMessageHandler(name,
        (s, r) => { if (!IsHost && s == NetworkManager.ServerClientId) handle(r); });

    // ---- Lookup ------------------------------------------------------------

    internal static GameNetcodeStuff.PlayerControllerB Player(int idx)
    {
        var ps = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        // Returns null when there is no round or the index is out of range, including -1.
        return ps != null && idx >= 0 && idx < ps.Length ? ps[idx] : null;
    }

    internal static int IndexOf(GameNetcodeStuff.PlayerControllerB p) => p != null ? (int)p.playerClientId : -1;

    static int PlayerOf(ulong clientId)
    {
        var sr = StartOfRound.Instance;
        if (sr == null) return -1;
        // The host's own messages map to its local player. Others go through ClientPlayerList,
        // giving -1 when the id is unknown.
        if (clientId == NetworkManager.ServerClientId) return LocalIdx;
        return sr.ClientPlayerList != null && sr.ClientPlayerList.TryGetValue(clientId, out int idx) ? idx : -1;
    }

    static PresentItem Find(ulong id)
    {
        // Returns null when offline or when the id is not a spawned object. Client handlers then
        // drop the message, and HostSide treats null as a failed check.
        if (!Online || !NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var n) || n == null) return null;
        return n.GetComponent<PresentItem>();
    }

    static PresentItem ReadItem(FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        return Find(id);
    }

    // ---- Early-arrival replay: state that arrives before its item has spawned ----

    static readonly Dictionary<ulong, State> _early = new();

    struct State { internal int Look, Value, Opener; internal float Already; }

    internal static void Arrived(PresentItem item)
    {
        // Called when an item spawns. It applies any state that arrived first and removes it.
        if (!_early.TryGetValue(item.NetworkObjectId, out var st)) return;
        _early.Remove(item.NetworkObjectId);
        Apply(item, st);
    }

    static void Apply(PresentItem item, State st)
    {
        item.ApplyState(st.Look, st.Value);
        // Passing the host's elapsed time lets a late joiner show an opening already in progress.
        if (st.Opener >= 0) item.ApplyOpening(st.Opener, true, st.Already);
    }

    // ---- Senders -----------------------------------------------------------

    internal static void SendShake(PresentItem i)
    {
        // ToHost does nothing on the host, so the host's own actions go to HostSide directly.
        if (IsHost) { HostSide.Shake(i, LocalIdx); return; }
        SendId(MShake, i);
    }

    internal static void SendOpenStart(PresentItem i)
    {
        if (IsHost) { HostSide.OpenStart(i, LocalIdx); return; }
        SendId(MOpenStart, i);
    }

    internal static void SendOpenCancel(PresentItem i)
    {
        if (IsHost) { HostSide.OpenCancel(i, LocalIdx); return; }
        SendId(MOpenCancel, i);
    }

    internal static void SendOpen(PresentItem i)
    {
        if (IsHost) { HostSide.Open(i, LocalIdx); return; }
        SendId(MOpen, i);
    }

    /// <summary>
    /// 8 bytes: the ulong network object id.
    /// </summary>
    static void SendId(string msg, PresentItem i) => ToHost(msg, 8, w => w.WriteValueSafe(i.NetworkObjectId));

    internal static void ToHost(string msg, int size, Action<FastBufferWriter> fill)
    {
        // Nothing is sent offline or from the host. The using declaration frees the writer after
        // sending.
        if (!Online || IsHost) return;
        using var w = new FastBufferWriter(size, Allocator.Temp, MessageBufferSize);
        fill(w);
        NM.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w);
    }

    internal static void ToClients(string msg, int size, Action<FastBufferWriter> fill)
    {
        if (!IsHost) return;
        // Each connected client in turn; ToClient skips the host itself.
        foreach (ulong cid in NM.ConnectedClientsIds) ToClient(cid, msg, size, fill);
    }

    internal static void ToClient(ulong cid, string msg, int size, Action<FastBufferWriter> fill)
    {
        // The host never messages itself. The Broadcast methods apply changes locally instead.
        if (!IsHost || cid == NetworkManager.ServerClientId) return;
        using var w = new FastBufferWriter(size, Allocator.Temp, MessageBufferSize);
        fill(w);
        NM.CustomMessagingManager.SendNamedMessage(msg, cid, w);
    }

    static void Hello(ulong cid)
    {
        // Config goes first, then the state of each spawned, unopened present. Opened ones are not
        // replayed.
        SendConfig(cid);
        foreach (var p in PresentItem.All)
            if (p != null && p.IsSpawned && !p.Opened)
                ToClient(cid, MState, 24, w => WriteState(w, p));
    }

    /// <summary>
    /// 4 + 4 + 1 + 1 = 10 bytes. Clients read the two bools only when they are present.
    /// </summary>
    static void SendConfig(ulong cid) => ToClient(cid, MConfig, 10, static w =>
    {
        w.WriteValueSafe(Options.HoldSeconds);
        w.WriteValueSafe(Options.WarningSeconds);
        w.WriteValueSafe(Options.ConfigOpenAnywhere);
        w.WriteValueSafe(Options.ConfigPresentsOnly);
    });

    internal static void BroadcastConfig()
    {
        if (!IsHost) return;
        foreach (ulong cid in NM.ConnectedClientsIds) SendConfig(cid);
    }

    static void WriteState(FastBufferWriter w, PresentItem p)
    {
        ulong id = p.NetworkObjectId;
        // Only the low 16 bits of LookSeed are sent; for example, 70000 arrives as 4464.
        ushort look = (ushort)p.LookSeed;
        int scrap = p.scrapValue, opener = p.Opener;
        // Seconds since OpenStart on the host's clock, or 0 when no one is opening.
        float elapsed = p.Opener >= 0 ? Time.realtimeSinceStartup - p.HostStart : 0f;
        w.WriteValueSafe(id);
        w.WriteValueSafe(look);
        w.WriteValueSafe(scrap);
        w.WriteValueSafe(opener);
        w.WriteValueSafe(elapsed);
    }

    internal static void BroadcastState(PresentItem p) => ToClients(MState, 24, w => WriteState(w, p));

    internal static void BroadcastHint(PresentItem p, int player, ShakeHint hint)
    {
        ulong id = p.NetworkObjectId;
        byte h = (byte)hint;
        // 8 + 4 + 1 = 13 bytes within 16. The host then applies the hint itself, since ToClients
        // skips it.
        ToClients(MHint, 16, w => { w.WriteValueSafe(id); w.WriteValueSafe(player); w.WriteValueSafe(h); });
        p.ApplyHint(player, hint);
    }

    internal static void BroadcastOpening(PresentItem p, int player, bool on)
    {
        ulong id = p.NetworkObjectId;
        // Same layout as the hint message, with a bool in place of the hint byte.
        ToClients(MOpening, 16, w => { w.WriteValueSafe(id); w.WriteValueSafe(player); w.WriteValueSafe(on); });
        p.ApplyOpening(player, on, 0f);
    }

    internal static void BroadcastResult(PresentItem p, Outcome outcome, Vector3 at, Quaternion rot, int player)
    {
        ulong id = p.NetworkObjectId;
        byte oc = (byte)outcome;
        // 8 + 1 + 12 + 16 + 4 = 41 bytes within the 48 reserved. The reader takes the fields in
        // this exact order.
        ToClients(MResult, 48, w =>
        {
            w.WriteValueSafe(id); w.WriteValueSafe(oc); w.WriteValueSafe(at); w.WriteValueSafe(rot); w.WriteValueSafe(player);
        });
        p.ApplyOpened(outcome, at, rot, Player(player));
    }
}
