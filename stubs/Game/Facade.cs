// Stand-in for the game: the facade the example and the tests drive (boot, lobby, round, player actions, save).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

/// <summary>
/// What a person at the keyboard can do. Each call returns its one result line (Look and Status a few);
/// everything seen or heard meanwhile goes through Engine.Say.
/// </summary>
public static class Game
{
    static string _dir = ".";
    static NetworkManager NM => NetworkManager.Singleton;
    static bool IsHost => NM != null && NM.IsServer;
    static StartOfRound Sor => StartOfRound.Instance;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static PlayerControllerB Me => GameSync.Me;

    public static void Boot(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        var nm = NM;
        if (nm == null)
        {
            var go = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(go);
            nm = go.AddComponent<NetworkManager>();
        }
        GameWorld.BuildPrefabs(nm);
        if (GameNetworkManager.Instance == null)
        {
            var go = new GameObject("GameNetworkManager");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<GameNetworkManager>();
        }
    }

    // The game has booted once GameNetworkManager.Start has run (the plugin builds its prefabs there).
    static void Started()
    {
        if (GameNetworkManager.Instance != null && !GameNetworkManager.Instance.started) Engine.Step();
    }

    static void Hook(NetworkManager nm)
    {
        GameSync.Register(nm.CustomMessagingManager);
        nm.OnClientConnectedCallback -= GameSync.ClientConnected;
        nm.OnClientConnectedCallback += GameSync.ClientConnected;
        nm.OnClientDisconnectCallback -= GameSync.ClientDisconnected;
        nm.OnClientDisconnectCallback += GameSync.ClientDisconnected;
    }

    public static bool Host(int port = 7777)
    {
        Started();
        // NetworkManager.StartHost here takes the port as an argument; in Unity Netcode for
        // GameObjects, StartHost takes no arguments and the port is set on the transport
        // beforehand.
        if (Sor != null || !NM.StartHost(port)) return false;
        Hook(NM);
        for (int slot = 0; slot < 4; slot++)
        {
            var go = Object.Instantiate(GameWorld.PlayerPrefabs[slot], new Vector3(-3f + 1.5f * slot, 0f, -3f), Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            go.GetComponent<PlayerControllerB>().isPlayerControlled = slot == 0;
        }
        GameSync.OpenLobby(0);
        return true;
    }

    public static bool Join(int port = 7777)
    {
        Started();
        // As with StartHost, the port goes straight to StartClient here, while in Unity Netcode
        // StartClient takes no arguments and reads the address and port from the transport.
        if (Sor != null || !NM.StartClient(port)) return false;
        Hook(NM);
        var until = DateTime.UtcNow.AddSeconds(15);
        while ((Sor == null || Me == null) && NM.IsListening && DateTime.UtcNow < until) Engine.Run(0.02f);
        if (Sor != null && Me != null) return true;
        Quit();
        return false;
    }

    public static void Quit()
    {
        if (NM != null && NM.IsListening) NM.Shutdown();
        GameSync.CloseLobby();
        foreach (var b in Object.FindObjectsOfType<NetworkBehaviour>())
            if (b is PlayerControllerB || b is GrabbableObject || b is EnemyAI) Object.Destroy(b.gameObject);
        Engine.Step();
    }

    static string NotReady() => Sor == null || Me == null ? "join a lobby first" : Me.isPlayerDead ? "you are dead" : null;
    static string HostOnly() => NotReady() ?? (IsHost ? null : "only the host can do that");

    static string Name(GrabbableObject g) =>
        $"{g.itemProperties.itemName} #{g.NetworkObjectId}" + (g.itemProperties.isScrap ? $" ${g.scrapValue}" : "");

    // ---- the round ----------------------------------------------------------------------------

    public static string Land(int level)
    {
        string why = HostOnly();
        if (why != null) return why;
        if (!Sor.inShipPhase) return "the ship has already landed";
        if (level < 0 || level >= Sor.levels.Length)
            return "moons: " + string.Join(", ", Sor.levels.Select((l, i) => $"{i} {l.PlanetName}"));
        var rm = RoundManager.Instance;
        var moon = Sor.levels[level];
        Sor.currentLevel = rm.currentLevel = moon;
        Sor.randomMapSeed = UnityEngine.Random.Range(1, 100000000);
        // A new moon: fresh scrap spots, power on, nothing collected yet.
        foreach (var s in Object.FindObjectsOfType<RandomScrapSpawn>()) s.spawnUsed = false;
        foreach (var b in Object.FindObjectsOfType<BreakerBox>()) { b.isPowerOn = true; b.leversSwitchedOff = 0; }
        rm.powerOn = true;
        rm.powerOffPermanently = false;
        rm.totalScrapValueInLevel = rm.currentEnemyPower = rm.currentOutsideEnemyPower = 0f;
        rm.scrapCollectedThisRound.Clear();
        Sor.inShipPhase = false;
        // As in the game, the level's scrap is placed before the ship counts as landed.
        if (moon.spawnEnemiesAndScrap) rm.SpawnScrapInLevel();
        Sor.shipHasLanded = true;
        GameSync.SendRound();
        var loose = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !g.isInShipRoom && !g.isInElevator).ToList();
        return $"landed on {moon.PlanetName} (seed {Sor.randomMapSeed}): {loose.Count} items worth ${loose.Sum(g => g.scrapValue)} on the moon";
    }

    public static string Leave()
    {
        string why = HostOnly();
        if (why != null) return why;
        if (!Sor.shipHasLanded) return "the ship is in orbit";
        Sor.shipIsLeaving = true;
        GameSync.SendRound();
        // Everyone comes aboard alive; whatever is not on the ship stays behind.
        foreach (var p in Sor.allPlayerScripts.Where(p => p != null && p.isPlayerControlled))
        {
            if (p.isPlayerDead || p.health < 100) { p.isPlayerDead = false; p.health = 100; p.criticallyInjured = p.bleedingHeavily = false; GameSync.SendHealth(p); }
            if (!p.isInHangarShipRoom) { GameSync.Place(p, GameWorld.Spot("ship", -3f + 1.5f * p.playerClientId, -3f), 0f); GameSync.SendMove(p); }
        }
        int lost = 0;
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !g.isHeld && !g.isInShipRoom && !g.isInElevator))
        {
            g.NetworkObject.Despawn();
            lost++;
        }
        foreach (var e in RoundManager.Instance.SpawnedEnemies.ToList()) if (e != null && e.IsSpawned) e.NetworkObject.Despawn();
        string moon = Sor.currentLevel.PlanetName;
        Sor.shipHasLanded = Sor.shipIsLeaving = false;
        Sor.inShipPhase = true;
        TimeOfDay.Instance.OnDayChanged();
        GameSync.SendRound();
        return $"left {moon}: {lost} items left behind; day {TimeOfDay.Instance.day}";
    }

    // ---- looking --------------------------------------------------------------------------------

    public static string Look()
    {
        string why = NotReady();
        if (why != null && Me == null) return why;
        Vector3 at = Me.transform.position;
        string area = GameWorld.Area(at);
        var lines = new List<string> { $"you are {area} at {GameWorld.Fmt(at)}" };
        string D(Vector3 v) => Vector3.Distance(at, v).ToString("0.0", Inv) + " m";
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>()
                     .Where(g => g.IsSpawned && g.itemProperties != null && !g.deactivated && GameWorld.Area(g.transform.position) == area)
                     .OrderBy(g => Vector3.Distance(at, g.transform.position)))
        {
            string how = g.playerHeldBy == Me ? (g.isPocketed ? ", in your pocket" : ", in your hand")
                : g.isHeld && g.playerHeldBy != null ? $", held by player {g.playerHeldBy.playerClientId}" : "";
            lines.Add($"{Name(g)} {D(g.transform.position)} at {GameWorld.Fmt(g.transform.position)}{how}");
        }
        foreach (var e in RoundManager.Instance.SpawnedEnemies.Where(e => e != null && GameWorld.Area(e.transform.position) == area))
            lines.Add($"enemy {e.enemyType.enemyName} #{e.NetworkObjectId} {D(e.transform.position)}");
        foreach (var p in Sor.allPlayerScripts.Where(p => p != null && p != Me && p.isPlayerControlled && GameWorld.Area(p.transform.position) == area))
            lines.Add($"player {p.playerClientId} {D(p.transform.position)}" + (p.isPlayerDead ? " (dead)" : ""));
        return string.Join("\n", lines);
    }

    /// <summary>The scan cards of the items within their scan range, nearest first.</summary>
    public static string Scan()
    {
        string why = NotReady();
        if (why != null) return why;
        Vector3 at = Me.transform.position;
        var cards = Object.FindObjectsOfType<ScanNodeProperties>()
            .Where(n => n.GetComponentInParent<GrabbableObject>() is GrabbableObject g && g.IsSpawned && !g.deactivated && !(g.isHeld && g.isPocketed)
                        && Vector3.Distance(at, n.transform.position) <= n.maxRange)
            .OrderBy(n => Vector3.Distance(at, n.transform.position))
            .Select(n => $"scan #{n.GetComponentInParent<GrabbableObject>().NetworkObjectId}: {n.headerText} | {n.subText.Replace("\n", " | ")}").ToList();
        return cards.Count > 0 ? string.Join("\n", cards) : "nothing to scan";
    }

    public static string Status()
    {
        if (Sor == null || Me == null) return "not in a lobby";
        var p = Me;
        string round = Sor.inShipPhase ? "in orbit" : $"landed on {Sor.currentLevel.PlanetName} (seed {Sor.randomMapSeed})";
        string hand = p.currentlyHeldObjectServer != null ? Name(p.currentlyHeldObjectServer) : "empty";
        string slots = string.Join(", ", p.ItemSlots.Select((g, i) => $"{i}{(i == p.currentItemSlot ? "*" : "")}: {(g != null ? Name(g) : "-")}"));
        string crew = string.Join(", ", Sor.allPlayerScripts.Where(q => q != null && q.isPlayerControlled)
            .Select(q => $"{q.playerClientId}{(q.isPlayerDead ? " dead" : "")}"));
        return $"{(IsHost ? "host" : "client")}, player {p.playerClientId}, {round}, day {TimeOfDay.Instance.day}\n" +
               $"{GameWorld.Area(p.transform.position)} at {GameWorld.Fmt(p.transform.position)}, health {p.health}{(p.isPlayerDead ? " (dead)" : "")}, " +
               $"stamina {p.sprintMeter.ToString("0.00", Inv)}{(p.isSprinting ? " running" : "")}\n" +
               $"hand: {hand}; slots {slots}\ncrew: {crew}; power {(RoundManager.Instance.powerOn ? "on" : "off")}";
    }

    // ---- the player -------------------------------------------------------------------------------

    public static string Go(string where, float? x = null, float? z = null)
    {
        string why = NotReady();
        if (why != null) return why;
        where = (where ?? "").ToLowerInvariant();
        if (where != "inside" && where != "outside" && where != "ship") return "go inside|outside|ship [x z]";
        if (where != "ship" && !Sor.shipHasLanded) return "the ship is in orbit";
        if (where == "inside" && !Sor.currentLevel.spawnEnemiesAndScrap) return "there is no facility here";
        var at = GameWorld.Spot(where, x, z);
        GameSync.Place(Me, at, Me.transform.eulerAngles.y);
        GameSync.SendMove(Me);
        Me.SyncedNow();
        return $"you are {GameWorld.Area(at)} at {GameWorld.Fmt(at)}";
    }

    // A client waits (in step with the host's clock) for the host to answer its request.
    static string Answer()
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (GameSync.Waiting && NM.IsListening && DateTime.UtcNow < until) Engine.Run(0.02f);
        if (!GameSync.Waiting) return GameSync.Reply;
        GameSync.Waiting = false;
        return "the host did not answer";
    }

    static string Ask(GameSync.Act act, ulong id, int n) => GameSync.Request(act, id, n) ?? (IsHost ? null : Answer());

    public static string Grab(ulong id)
    {
        string why = NotReady();
        if (why != null) return why;
        if (!NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var net) || net == null || !net.TryGetComponent(out GrabbableObject g))
            return $"no item #{id}";
        if (g.playerHeldBy == Me) return $"you already have {Name(g)}";
        Vector3 to = g.transform.position, me = Me.transform.position;
        if (!g.isHeld && Vector3.Distance(to, me) > 1.5f)
        {
            // Walk up to it: stand 0.8 m short of it, on the floor, facing it.
            var back = new Vector3(me.x - to.x, 0f, me.z - to.z);
            back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back;
            var at = to + back * 0.8f;
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, GameWorld.Mask, QueryTriggerInteraction.Ignore)) at = hit.point;
            GameSync.Place(Me, at, Mathf.Atan2(-back.x, -back.z) * Mathf.Rad2Deg);
            GameSync.SendMove(Me);
            Me.SyncedNow();
        }
        return Ask(GameSync.Act.Grab, id, 0) ?? $"holding {Name(g)}";
    }

    public static string Drop()
    {
        string why = NotReady();
        if (why != null) return why;
        var g = Me.currentlyHeldObjectServer;
        if (g == null) return "nothing in hand";
        return Ask(GameSync.Act.Drop, g.NetworkObjectId, Me.currentItemSlot) ?? $"dropped {Name(g)}";
    }

    public static string Pocket()
    {
        string why = NotReady();
        if (why != null) return why;
        var g = Me.currentlyHeldObjectServer;
        if (g == null) return "nothing in hand";
        return Ask(GameSync.Act.Pocket, g.NetworkObjectId, 0) ?? $"pocketed {Name(g)}; slot {Me.currentItemSlot} in hand";
    }

    /// <summary>n is the slot index, 0 to 3.</summary>
    public static string Slot(int n)
    {
        string why = NotReady();
        if (why != null) return why;
        why = Ask(GameSync.Act.Slot, 0, n);
        if (why != null) return why;
        var g = Me.currentlyHeldObjectServer;
        return $"slot {n}: " + (g != null ? $"holding {Name(g)}" : "empty hand");
    }

    public static string Shake(bool right = false)
    {
        string why = NotReady();
        if (why != null) return why;
        var g = Me.currentlyHeldObjectServer;
        if (g == null) return "nothing in hand";
        if (!Me.equippedUsableItemQE) return $"{g.itemProperties.itemName} does nothing with {(right ? "E" : "Q")}";
        g.ItemInteractLeftRight(right);
        return $"shook {Name(g)} ({(right ? "E" : "Q")})";
    }

    static UnityEngine.InputSystem.InputAction UseButton =>
        IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("ActivateItem");

    public static string Press()
    {
        string why = NotReady();
        if (why != null) return why;
        // In this stub, an input action has a Pressed flag that can be set directly. In Unity's
        // Input System, an action's pressed state comes only from the bound device and is read
        // with IsPressed(), so there the button cannot be held down this way.
        if (UseButton != null) UseButton.Pressed = true;
        var g = Me.currentlyHeldObjectServer;
        if (g == null) return "pressing use with an empty hand";
        Me.activatingItem = g.itemProperties.holdButtonUse;
        g.ItemActivate(true, true);
        return $"pressing use on {Name(g)}";
    }

    public static string Release()
    {
        if (UseButton != null) UseButton.Pressed = false;
        if (Me == null) return "join a lobby first";
        var g = Me.currentlyHeldObjectServer;
        Me.activatingItem = false;
        if (g != null && g.itemProperties.holdButtonUse) g.ItemActivate(true, false);
        return "released use";
    }

    public static string Use(float seconds)
    {
        string pressed = Press();
        if (Me == null || Me.isPlayerDead) return pressed;
        Engine.Run(seconds);
        return $"{pressed}; {Release()} after {seconds.ToString("0.##", Inv)} s";
    }

    public static string Run(bool on)
    {
        string why = NotReady();
        if (why != null) return why;
        Me.isSprinting = on && Me.sprintMeter > 0f;
        return $"{(Me.isSprinting ? "running" : "walking")}, stamina {Me.sprintMeter.ToString("0.00", Inv)}";
    }

    // ---- save and load ------------------------------------------------------------------------------

    static string SavePath => Path.Combine(_dir, "save.txt");

    static IEnumerable<GrabbableObject> ShipItems() => Object.FindObjectsOfType<GrabbableObject>()
        .Where(g => g.IsSpawned && g.itemProperties != null && !g.isHeld && !g.deactivated && (g.isInShipRoom || g.isInElevator));

    /// <summary>One line per ship item: item id, value, saved variable, position relative to the ship.</summary>
    public static string Save()
    {
        string why = HostOnly();
        if (why != null) return why;
        var ship = Sor.elevatorTransform;
        var lines = ShipItems().Select(g =>
        {
            var p = ship.InverseTransformPoint(g.transform.position);
            int data = g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0;
            return string.Format(Inv, "{0} {1} {2} {3:R} {4:R} {5:R}", g.itemProperties.itemId, g.scrapValue, data, p.x, p.y, p.z);
        }).ToList();
        File.WriteAllLines(SavePath, lines);
        return $"saved {lines.Count} items to {SavePath}";
    }

    /// <summary>In orbit before landing: the ship's loose items are replaced by the saved ones.</summary>
    public static string Load()
    {
        string why = HostOnly();
        if (why != null) return why;
        if (!Sor.inShipPhase || Sor.shipHasLanded) return "load in orbit, before landing";
        if (!File.Exists(SavePath)) return $"no save at {SavePath}";
        foreach (var g in ShipItems().ToList()) g.NetworkObject.Despawn();
        var ship = Sor.elevatorTransform;
        int n = 0;
        foreach (var line in File.ReadAllLines(SavePath))
        {
            var f = line.Split(' ');
            if (f.Length < 6 || !int.TryParse(f[0], out int itemId)) continue;
            var item = Sor.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemId == itemId && i.spawnPrefab != null);
            if (item == null) continue;
            var local = new Vector3(float.Parse(f[3], Inv), float.Parse(f[4], Inv), float.Parse(f[5], Inv));
            var go = Object.Instantiate(item.spawnPrefab, ship.TransformPoint(local), Quaternion.identity, ship);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 1f;
            g.isInShipRoom = g.isInElevator = true;
            g.isInFactory = false;
            g.scrapPersistedThroughRounds = true;
            if (item.isScrap) g.SetScrapValue(int.Parse(f[1], Inv));
            // Loaded before spawning, so the item comes into the world already holding its saved variable.
            if (item.saveItemVariable) g.LoadItemSaveData(int.Parse(f[2], Inv));
            go.GetComponent<NetworkObject>().Spawn();
            n++;
        }
        return $"loaded {n} items from {SavePath}";
    }
}
