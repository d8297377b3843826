// Stand-in for the game: the game's own syncing between host and clients ("Game." named messages).
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

/// <summary>
/// The host decides; clients ask it and mirror what it says. Messages:
/// Lobby (your slot), Players (client id to slot), Round (landed, orbit, leaving, level, seed, day),
/// Move (slot, position, yaw), Health (slot, health, dead), Act (client asks: act, item, slot),
/// Hold (host says: slot, act, item, slot, position), Refused (text), Values (id, value pairs),
/// Item (a joiner's view of one item), ShipData (id, saved variable pairs), Remove (client asks to despawn
/// an item it holds), Power (on).
/// </summary>
public static class GameSync
{
    /// <summary>
    /// Keeps host and clients agreeing over the networking library's named messages, all prefixed
    /// "Game."; the host decides and clients mirror it. A client's Request sends Act to the host,
    /// where HostAct checks it, and Perform then applies it locally and broadcasts Hold, which
    /// every client runs through the same Apply; Waiting and Reply track the client's pending
    /// answer. Moves and health travel from the owner to the host and on to the other clients, and
    /// the host accepts them only from the client that plays that slot. Several handlers ignore
    /// messages until OpenLobby has created StartOfRound.
    /// </summary>
    public enum Act : byte { Grab = 1, Pocket, Slot, Drop }

    const string P = "Game.";
    static NetworkManager NM => NetworkManager.Singleton;
    static bool IsHost => NM != null && NM.IsServer;
    static StartOfRound Sor => StartOfRound.Instance;

    /// <summary>Set while a client waits for the host's answer to its own request; Reply holds a refusal.</summary>
    internal static bool Waiting;
    internal static string Reply;

    internal static PlayerControllerB Me => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    internal static PlayerControllerB Slot(int slot)
    {
        if (Sor != null) return slot >= 0 && slot < Sor.allPlayerScripts.Length ? Sor.allPlayerScripts[slot] : null;
        return Object.FindObjectsOfType<PlayerControllerB>().FirstOrDefault(p => (int)p.playerClientId == slot);
    }

    static T Spawned<T>(ulong id) where T : Component =>
        NM != null && NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var n) && n != null ? n.GetComponent<T>() : null;

    static ulong ClientOf(int slot) => Sor.ClientPlayerList.FirstOrDefault(kv => kv.Value == slot).Key;

    // ---- sending --------------------------------------------------------------------------------

    static void Send(string name, IEnumerable<ulong> to, Action<FastBufferWriter> fill)
    {
        if (NM == null || NM.CustomMessagingManager == null) return;
        using var w = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
        fill(w);
        foreach (var id in to.ToList()) NM.CustomMessagingManager.SendNamedMessage(P + name, id, w);
    }

    static IEnumerable<ulong> Clients(ulong except = ulong.MaxValue) =>
        IsHost ? NM.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId && c != except) : Enumerable.Empty<ulong>();

    static void ToClients(string name, Action<FastBufferWriter> fill, ulong except = ulong.MaxValue) => Send(name, Clients(except), fill);
    static void ToHost(string name, Action<FastBufferWriter> fill) { if (NM != null && !IsHost) Send(name, new[] { NetworkManager.ServerClientId }, fill); }

    /// <summary>The owner tells everyone where its player stands (a client through the host).</summary>
    internal static void SendMove(PlayerControllerB p, ulong except = ulong.MaxValue)
    {
        int slot = (int)p.playerClientId;
        Vector3 at = p.transform.position;
        float yaw = p.transform.eulerAngles.y;
        void Fill(FastBufferWriter w) { w.WriteValueSafe(slot); w.WriteValueSafe(at); w.WriteValueSafe(yaw); }
        if (IsHost) ToClients("Move", Fill, except); else ToHost("Move", Fill);
    }

    internal static void SendHealth(PlayerControllerB p, ulong except = ulong.MaxValue)
    {
        int slot = (int)p.playerClientId, health = p.health;
        bool dead = p.isPlayerDead;
        void Fill(FastBufferWriter w) { w.WriteValueSafe(slot); w.WriteValueSafe(health); w.WriteValueSafe(dead); }
        if (IsHost) ToClients("Health", Fill, except);
        else if (p == Me) ToHost("Health", Fill);
    }

    internal static void SendValues(List<(ulong id, int value)> values) => ToClients("Values", w => Pairs(w, values));
    internal static void SendShipData(List<(ulong id, int data)> data) => ToClients("ShipData", w => Pairs(w, data));
    internal static void SendPower(bool on) => ToClients("Power", w => w.WriteValueSafe(on));

    static void Pairs(FastBufferWriter w, List<(ulong, int)> list)
    {
        w.WriteValueSafe(list.Count);
        foreach (var (id, v) in list) { w.WriteValueSafe(id); w.WriteValueSafe(v); }
    }

    internal static void SendRound()
    {
        var s = Sor;
        bool landed = s.shipHasLanded, orbit = s.inShipPhase, leaving = s.shipIsLeaving;
        int level = Array.IndexOf(s.levels, s.currentLevel), seed = s.randomMapSeed, day = TimeOfDay.Instance.day;
        ToClients("Round", w => { w.WriteValueSafe(landed); w.WriteValueSafe(orbit); w.WriteValueSafe(leaving); w.WriteValueSafe(level); w.WriteValueSafe(seed); w.WriteValueSafe(day); });
    }

    static void SendPlayers()
    {
        var list = Sor.ClientPlayerList.ToList();
        ToClients("Players", w =>
        {
            w.WriteValueSafe(list.Count);
            foreach (var kv in list) { w.WriteValueSafe(kv.Key); w.WriteValueSafe(kv.Value); }
        });
    }

    // ---- receiving ------------------------------------------------------------------------------

    public static void Register(CustomMessagingManager m)
    {
        void Host(string name, CustomMessagingManager.HandleNamedMessageDelegate h) =>
            m.RegisterNamedMessageHandler(P + name, (s, r) => { if (IsHost && s != NetworkManager.ServerClientId) h(s, r); });
        void Client(string name, CustomMessagingManager.HandleNamedMessageDelegate h) =>
            m.RegisterNamedMessageHandler(P + name, (s, r) => { if (!IsHost && s == NetworkManager.ServerClientId) h(s, r); });

        Client("Lobby", (s, r) => { r.ReadValueSafe(out int slot); OpenLobby(slot); });
        Client("Players", (s, r) =>
        {
            r.ReadValueSafe(out int n);
            var list = new Dictionary<ulong, int>();
            for (int i = 0; i < n; i++) { r.ReadValueSafe(out ulong cid); r.ReadValueSafe(out int slot); list[cid] = slot; }
            if (Sor == null) return;
            Sor.ClientPlayerList = list;
            foreach (var p in Sor.allPlayerScripts) if (p != null) p.isPlayerControlled = list.ContainsValue((int)p.playerClientId);
        });
        Client("Round", (s, r) =>
        {
            r.ReadValueSafe(out bool landed); r.ReadValueSafe(out bool orbit); r.ReadValueSafe(out bool leaving);
            r.ReadValueSafe(out int level); r.ReadValueSafe(out int seed); r.ReadValueSafe(out int day);
            if (Sor == null) return;
            TimeOfDay.Instance.day = day;
            bool was = Sor.shipHasLanded;
            Sor.shipHasLanded = landed; Sor.inShipPhase = orbit; Sor.shipIsLeaving = leaving; Sor.randomMapSeed = seed;
            if (level >= 0 && level < Sor.levels.Length) Sor.currentLevel = RoundManager.Instance.currentLevel = Sor.levels[level];
            if (landed && !was) Engine.Say($"the ship landed on {Sor.currentLevel.PlanetName}");
            if (!landed && was) Engine.Say("the ship left for orbit");
        });
        m.RegisterNamedMessageHandler(P + "Move", (s, r) =>
        {
            r.ReadValueSafe(out int slot); r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out float yaw);
            var p = Slot(slot);
            // The host takes a move only from the client that plays that slot; clients take the host's word.
            if (p == null || IsHost && (Sor == null || !Sor.ClientPlayerList.TryGetValue(s, out int own) || own != slot)) return;
            Place(p, at, yaw);
            if (IsHost) SendMove(p, s);
        });
        m.RegisterNamedMessageHandler(P + "Health", (s, r) =>
        {
            r.ReadValueSafe(out int slot); r.ReadValueSafe(out int health); r.ReadValueSafe(out bool dead);
            var p = Slot(slot);
            if (p == null || IsHost && (!Sor.ClientPlayerList.TryGetValue(s, out int own) || own != slot)) return;
            p.health = health;
            if (dead && !p.isPlayerDead) p.KillPlayer();
            p.isPlayerDead = dead;
            if (!dead) p.criticallyInjured = p.bleedingHeavily = false;
            if (IsHost) SendHealth(p, s);
        });
        Host("Act", (s, r) =>
        {
            r.ReadValueSafe(out byte act); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int n);
            if (Sor == null || !Sor.ClientPlayerList.TryGetValue(s, out int slot)) return;
            string why = HostAct(Slot(slot), (Act)act, id, n);
            if (why != null) Send("Refused", new[] { s }, w => w.WriteValueSafe(why));
        });
        Client("Refused", (s, r) => { r.ReadValueSafe(out string why); Reply = why; Waiting = false; });
        Client("Hold", (s, r) =>
        {
            r.ReadValueSafe(out int slot); r.ReadValueSafe(out byte act); r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int n); r.ReadValueSafe(out Vector3 at);
            var p = Slot(slot);
            if (p == null) return;
            Apply(p, (Act)act, id == 0 ? null : Spawned<GrabbableObject>(id), n, at);
            if (p == Me) Waiting = false;
        });
        Client("Values", (s, r) =>
        {
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int v);
                var g = Spawned<GrabbableObject>(id);
                if (g != null) g.SetScrapValue(v);
                if (RoundManager.Instance != null) RoundManager.Instance.totalScrapValueInLevel += v;
            }
        });
        Client("Item", (s, r) =>
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int value); r.ReadValueSafe(out byte flags);
            r.ReadValueSafe(out int holder); r.ReadValueSafe(out int slotIdx);
            var g = Spawned<GrabbableObject>(id);
            if (g == null) return;
            if (g.itemProperties != null && g.itemProperties.isScrap && (value != 0 || g.scrapValue != 0)) g.SetScrapValue(value);
            g.isInShipRoom = (flags & 1) != 0; g.isInElevator = (flags & 2) != 0; g.isInFactory = (flags & 4) != 0;
            g.fallTime = 1f;
            if (g.isInElevator && Sor != null) g.transform.SetParent(Sor.elevatorTransform, true);
            var p = Slot(holder);
            if (p == null || slotIdx < 0) return;
            p.ItemSlots[slotIdx] = g;
            g.playerHeldBy = p;
            g.isHeld = true;
            g.isPocketed = (flags & 8) != 0;
            if (g.isPocketed) g.PocketItem();
            else { p.currentItemSlot = slotIdx; Hold(p, g); }
        });
        Client("ShipData", (s, r) =>
        {
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int data);
                Spawned<GrabbableObject>(id)?.LoadItemSaveData(data);
            }
        });
        Host("Remove", (s, r) =>
        {
            r.ReadValueSafe(out ulong id);
            var g = Spawned<GrabbableObject>(id);
            if (g == null || Sor == null || !Sor.ClientPlayerList.TryGetValue(s, out int slot)) return;
            var p = Slot(slot);
            if (g.playerHeldBy == p || p.ItemSlots.Contains(g)) g.NetworkObject.Despawn();
        });
        Client("Power", (s, r) => { r.ReadValueSafe(out bool on); RoundManager.Instance?.ApplyPower(on); });
    }

    // ---- the lobby --------------------------------------------------------------------------------

    static GameObject _systems;

    /// <summary>Builds the lobby's scene and systems around the given local slot (StartOfRound.Awake runs here).</summary>
    internal static void OpenLobby(int slot)
    {
        var players = Object.FindObjectsOfType<PlayerControllerB>();
        GameNetworkManager.Instance.localPlayerController = players.FirstOrDefault(p => (int)p.playerClientId == slot);
        GameWorld.BuildScene();
        _systems = new GameObject("Systems");
        _systems.AddComponent<StartOfRound>();
        _systems.AddComponent<RoundManager>().currentLevel = Sor.currentLevel;
        _systems.AddComponent<TimeOfDay>();
        _systems.AddComponent<HUDManager>();
        _systems.AddComponent<IngamePlayerSettings>();
        foreach (var p in players) p.UpdateArea();
        if (IsHost) Sor.ClientPlayerList[NetworkManager.ServerClientId] = slot;
    }

    internal static void CloseLobby()
    {
        if (_systems != null) Object.Destroy(_systems);
        _systems = null;
        GameWorld.DestroyScene();
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = null;
    }

    /// <summary>Host: a client finished connecting; it gets a slot, the players, the round and every item, then the ship sync.</summary>
    internal static void ClientConnected(ulong cid)
    {
        if (!IsHost || Sor == null || cid == NetworkManager.ServerClientId) return;
        var p = Sor.allPlayerScripts.FirstOrDefault(q => q != null && !q.isPlayerControlled);
        if (p == null) { Engine.Say($"client {cid} found the lobby full"); return; }
        int slot = (int)p.playerClientId;
        p.isPlayerControlled = true;
        p.isPlayerDead = false;
        p.health = 100;
        Sor.ClientPlayerList[cid] = slot;
        p.NetworkObject.ChangeOwnership(cid);
        Place(p, GameWorld.Spot("ship", -3f + slot * 1.5f, -3f), 0f);
        Send("Lobby", new[] { cid }, w => w.WriteValueSafe(slot));
        SendPlayers();
        SendRound();
        foreach (var q in Sor.allPlayerScripts) if (q != null && q.isPlayerControlled) SendMove(q);
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned))
        {
            ulong id = g.NetworkObjectId;
            int value = g.scrapValue, holder = g.isHeld && g.playerHeldBy != null ? (int)g.playerHeldBy.playerClientId : -1;
            int idx = holder >= 0 ? Array.IndexOf(g.playerHeldBy.ItemSlots, g) : -1;
            byte flags = (byte)((g.isInShipRoom ? 1 : 0) | (g.isInElevator ? 2 : 0) | (g.isInFactory ? 4 : 0) | (g.isPocketed ? 8 : 0));
            Send("Item", new[] { cid }, w => { w.WriteValueSafe(id); w.WriteValueSafe(value); w.WriteValueSafe(flags); w.WriteValueSafe(holder); w.WriteValueSafe(idx); });
        }
        Engine.Say($"player {slot} joined");
        Sor.SyncShipUnlockablesServerRpc();
    }

    /// <summary>Host: a client left; its things drop where it stood and its slot is free again.</summary>
    internal static void ClientDisconnected(ulong cid)
    {
        if (!IsHost)
        {
            // The host is gone and took the session with it.
            if (Sor != null) { Engine.Say("lost the host"); CloseLobby(); }
            return;
        }
        if (Sor == null || !Sor.ClientPlayerList.TryGetValue(cid, out int slot)) return;
        var p = Slot(slot);
        DropAll(p);
        p.isPlayerControlled = false;
        Sor.ClientPlayerList.Remove(cid);
        SendPlayers();
        Engine.Say($"player {slot} left");
    }

    /// <summary>Host: everything a player carries falls where the player stands.</summary>
    internal static void DropAll(PlayerControllerB p)
    {
        if (!IsHost) return;
        for (int i = 0; i < p.ItemSlots.Length; i++)
            if (p.ItemSlots[i] != null) Perform(p, Act.Drop, p.ItemSlots[i], i, p.transform.position + Vector3.up);
    }

    // ---- players and items ------------------------------------------------------------------------

    internal static void Place(PlayerControllerB p, Vector3 at, float yaw)
    {
        p.transform.position = at;
        p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        p.UpdateArea();
        // What the player carries is wherever the player is.
        foreach (var g in p.ItemSlots)
            if (g != null) { g.isInFactory = p.isInsideFactory; g.isInShipRoom = p.isInHangarShipRoom; g.isInElevator = p.isInElevator; g.FollowHolder(); }
    }

    /// <summary>Asks the host to act for the local player; on the host it happens at once. Returns a refusal or null.</summary>
    internal static string Request(Act act, ulong id, int n)
    {
        if (IsHost) return HostAct(Me, act, id, n);
        Reply = null;
        Waiting = true;
        ToHost("Act", w => { w.WriteValueSafe((byte)act); w.WriteValueSafe(id); w.WriteValueSafe(n); });
        return null;
    }

    /// <summary>Host: checks a player's request, then performs it everywhere. Returns why not, or null.</summary>
    internal static string HostAct(PlayerControllerB p, Act act, ulong id, int n)
    {
        if (p == null || !p.isPlayerControlled || p.isPlayerDead) return "you can't do that now";
        var held = p.currentlyHeldObjectServer;
        int free = Array.IndexOf(p.ItemSlots, null);
        switch (act)
        {
            case Act.Grab:
                var g = Spawned<GrabbableObject>(id);
                if (g == null) return $"no item #{id}";
                if (g.isHeld || g.isHeldByEnemy) return $"{g.itemProperties.itemName} is already held";
                if (!g.grabbable || g.deactivated) return $"{g.itemProperties.itemName} can't be picked up";
                if (Vector3.Distance(g.transform.position, p.transform.position) > 5f) return $"{g.itemProperties.itemName} is too far away";
                if (held != null && held.itemProperties.twoHanded) return "your hands are full";
                int slot = held == null ? p.currentItemSlot : free;
                if (slot < 0) return "no free slot";
                g.NetworkObject.ChangeOwnership(p == Me ? NetworkManager.ServerClientId : ClientOf((int)p.playerClientId));
                Perform(p, act, g, slot, default);
                return null;
            case Act.Pocket:
                if (held == null) return "nothing in hand";
                if (held.itemProperties.twoHanded) return "your hands are full";
                if (free < 0) return "no free slot";
                Perform(p, act, held, free, default);
                return null;
            case Act.Slot:
                if (n < 0 || n >= p.ItemSlots.Length) return $"no slot {n}";
                if (held != null && held.itemProperties.twoHanded && n != p.currentItemSlot) return "your hands are full";
                Perform(p, act, p.ItemSlots[n], n, default);
                return null;
            default:
                if (held == null) return "nothing in hand";
                Perform(p, Act.Drop, held, p.currentItemSlot, p.transform.position + p.transform.forward * 0.6f + Vector3.up);
                return null;
        }
    }

    static void Perform(PlayerControllerB p, Act act, GrabbableObject g, int n, Vector3 at)
    {
        Apply(p, act, g, n, at);
        int slot = (int)p.playerClientId;
        ulong id = g != null ? g.NetworkObjectId : 0;
        ToClients("Hold", w => { w.WriteValueSafe(slot); w.WriteValueSafe((byte)act); w.WriteValueSafe(id); w.WriteValueSafe(n); w.WriteValueSafe(at); });
    }

    /// <summary>One holding change, the same on every peer.</summary>
    internal static void Apply(PlayerControllerB p, Act act, GrabbableObject g, int n, Vector3 at)
    {
        var held = p.currentlyHeldObjectServer;
        switch (act)
        {
            case Act.Grab:
                if (g == null) return;
                if (held != null && held != g) { held.isPocketed = true; held.PocketItem(); }
                p.currentItemSlot = n;
                p.ItemSlots[n] = g;
                g.transform.SetParent(null, true);
                g.playerHeldBy = p;
                g.isHeld = true;
                g.isPocketed = false;
                g.fallTime = 1f;
                Hold(p, g);
                g.FollowHolder();
                break;
            case Act.Pocket:
                if (g == null) return;
                g.isPocketed = true;
                g.PocketItem();
                p.currentItemSlot = n;
                Hold(p, null);
                break;
            case Act.Slot:
                if (held != null && p.currentItemSlot != n) { held.isPocketed = true; held.PocketItem(); }
                p.currentItemSlot = n;
                if (g != null) g.isPocketed = false;
                Hold(p, g);
                break;
            case Act.Drop:
                if (g == null) return;
                g.DiscardItem();
                LeaveHolder(g);
                bool ship = p.isInHangarShipRoom;
                var parent = ship && Sor != null ? Sor.elevatorTransform : null;
                g.transform.SetParent(parent, true);
                g.transform.position = at;
                Vector3 floor = g.GetItemFloorPosition(at);
                g.startFallingPosition = parent != null ? parent.InverseTransformPoint(at) : at;
                g.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
                g.fallTime = 0f;
                g.hasHitGround = g.reachedFloorTarget = false;
                g.isInFactory = p.isInsideFactory;
                p.SetItemInElevator(ship, ship, g);
                break;
        }
    }

    static void Hold(PlayerControllerB p, GrabbableObject g)
    {
        p.currentlyHeldObjectServer = g;
        p.equippedUsableItemQE = false;
        p.activatingItem = false;
        g?.EquipItem();
    }

    /// <summary>Takes an item out of its holder's hands and slots (it was despawned, destroyed or dropped).</summary>
    internal static void LeaveHolder(GrabbableObject g)
    {
        var p = g.playerHeldBy;
        g.isHeld = g.isPocketed = false;
        g.playerHeldBy = null;
        if (p == null) return;
        for (int i = 0; i < p.ItemSlots.Length; i++) if (p.ItemSlots[i] == g) p.ItemSlots[i] = null;
        if (p.currentlyHeldObjectServer == g) { p.currentlyHeldObjectServer = null; p.equippedUsableItemQE = false; p.activatingItem = false; }
    }

    /// <summary>A held item goes away: gone from the hand here at once, despawned by the host.</summary>
    internal static void RemoveThroughHost(PlayerControllerB p, GrabbableObject g)
    {
        ulong id = g.NetworkObjectId;
        if (IsHost) { if (g.IsSpawned) g.NetworkObject.Despawn(); else LeaveHolder(g); return; }
        LeaveHolder(g);
        g.EnableItemMeshes(false);
        ToHost("Remove", w => w.WriteValueSafe(id));
    }
}
