// Stand-in for the game: the round (ship, moons, scrap, enemies, power, explosions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Imitates the game's round classes: singletons set in Awake, level and enemy data, and a
/// host-side scrap spawner seeded from randomMapSeed + 2. The game's effects for explosions, noise
/// and power are replaced by Engine.Say messages and GameSync sends.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool started;

    void Awake() => Instance = this;

    // The plugin builds its prefabs after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => started = true;
}

[Serializable]
public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }

[Serializable]
public class SpawnableEnemyWithRarity { public EnemyType enemyType; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName;
    public int minScrap, maxScrap;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount = 1, numberSpawned;
    public float PowerLevel = 1f;
    public bool isOutsideEnemy, requireNestObjectsToSpawn, hasSpawnedAtLeastOne;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        RoundManager.Instance?.SpawnedEnemies.Add(this);
        Engine.Say($"enemy {enemyType.enemyName} #{NetworkObjectId} at {GameWorld.Fmt(transform.position)}");
    }

    public override void OnNetworkDespawn()
    {
        RoundManager.Instance?.SpawnedEnemies.Remove(this);
        base.OnNetworkDespawn();
    }
}

public class BreakerBox : MonoBehaviour
{
    public int leversSwitchedOff;
    public bool isPowerOn = true;
}

public static class Landmine
{
    /// <summary>Each peer hurts its own player; the new health goes to the others.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        Engine.Say($"explosion at {GameWorld.Fmt(explosionPosition)}");
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || me.isPlayerDead || !me.isPlayerControlled) return;
        float d = Vector3.Distance(me.transform.position + Vector3.up, explosionPosition);
        if (d < killRange) me.DamagePlayer(me.health);
        else if (d < damageRange) me.DamagePlayer(nonLethalDamage);
        if (physicsForce > 0f && d < damageRange * 1.5f)
            me.externalForceAutoFade += (me.transform.position - explosionPosition).normalized * physicsForce;
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public int day;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDayChanged() => day++;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving, hangarDoorsClosed;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public int collidersAndRoomMaskAndDefault = GameWorld.Mask;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public Camera activeCamera;
    public GameObject explosionPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        allItemsList = GameWorld.Items;
        levels = GameWorld.Levels;
        currentLevel = levels[0];
        elevatorTransform = GameWorld.Ship;
        shipBounds = GameWorld.ShipBounds;
        explosionPrefab = GameWorld.Explosion;
        allPlayerScripts = new PlayerControllerB[4];
        foreach (var p in FindObjectsOfType<PlayerControllerB>())
            if (p.playerClientId < 4) allPlayerScripts[p.playerClientId] = p;
        localPlayerController = GameNetworkManager.Instance.localPlayerController;
        activeCamera = localPlayerController != null ? localPlayerController.gameplayCamera : null;
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    /// <summary>Host: sends each ship item's saved variable to the clients, who load it into their copy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncShipUnlockablesServerRpc()
    {
        var list = FindObjectsOfType<GrabbableObject>()
            .Where(g => g.IsSpawned && g.itemProperties != null && g.itemProperties.saveItemVariable && (g.isInShipRoom || g.isInElevator))
            .Select(g => (g.NetworkObjectId, g.GetItemDataToSave())).ToList();
        GameSync.SendShipData(list);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 0.4f;
    public float totalScrapValueInLevel, currentEnemyPower, currentOutsideEnemyPower;
    public bool powerOffPermanently, powerOn = true;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> scrapCollectedThisRound = new List<GrabbableObject>();
    public GameObject[] outsideAINodes, insideAINodes;
    public GameObject mapPropsContainer;

    void Awake()
    {
        Instance = this;
        outsideAINodes = GameWorld.OutsideNodes;
        insideAINodes = GameWorld.InsideNodes;
        // A client joining mid-round already has the enemies the host spawned.
        SpawnedEnemies.AddRange(FindObjectsOfType<EnemyAI>().Where(e => e.IsSpawned));
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    /// <summary>
    /// Host: places the moon's scrap at the scrap spots. Reads Item.spawnPrefab once (the plugin's
    /// transpiler swaps the prefab right after that read).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 2);
        var level = currentLevel;
        var table = level.spawnableScrap.Where(s => s.rarity > 0 && s.spawnableItem != null).ToList();
        var spots = FindObjectsOfType<RandomScrapSpawn>().Where(s => !s.spawnUsed)
            .OrderBy(s => s.transform.position.x).ThenBy(s => s.transform.position.z).ToList().OrderBy(_ => rng.Next()).ToList();
        int count = Math.Min(spots.Count, rng.Next(level.minScrap, level.maxScrap + 1));
        int sum = table.Sum(s => s.rarity);
        var spawned = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int i = 0; i < count && sum > 0; i++)
        {
            int roll = rng.Next(sum);
            Item item = table[0].spawnableItem;
            foreach (var s in table) { roll -= s.rarity; if (roll < 0) { item = s.spawnableItem; break; } }
            var spot = spots[i];
            spot.spawnUsed = true;
            Vector3 at = spot.spawnedItemsCopyPosition ? spot.transform.position
                : GetRandomNavMeshPositionInBoxPredictable(spot.transform.position, spot.itemSpawnRange, default, rng) + Vector3.up * 0.1f;
            GameObject prefab = item.spawnPrefab;
            var go = Instantiate(prefab, at, Quaternion.Euler(0f, rng.Next(360), 0f));
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            grab.isInFactory = true;
            values.Add((int)(rng.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier));
            var net = go.GetComponent<NetworkObject>();
            net.Spawn();
            spawned.Add(net);
        }
        waitForScrapToSpawnToSync(spawned.ToArray(), values.ToArray());
    }

    /// <summary>Host: gives each spawned piece its value and tells the clients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        var sent = new List<(ulong, int)>();
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out var net) || !net.TryGetComponent(out GrabbableObject g)) continue;
            g.SetScrapValue(scrapValues[i]);
            totalScrapValueInLevel += scrapValues[i];
            sent.Add((net.NetworkObjectId, scrapValues[i]));
        }
        GameSync.SendValues(sent);
    }

    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default,
        System.Random randomSeed = null, int layerMask = -1)
    {
        var rng = randomSeed ?? new System.Random();
        var p = pos + new Vector3((float)(rng.NextDouble() * 2 - 1) * radius, 0f, (float)(rng.NextDouble() * 2 - 1) * radius);
        return NavMesh.SamplePosition(p, out navHit, radius + 3f, layerMask) ? navHit.position : pos;
    }

    /// <summary>
    /// Returns baseMask unchanged and ignores enemyType and outside, whereas the game narrows the
    /// mask to fit the enemy's size.
    /// </summary>
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside = false, int baseMask = -1) => baseMask;

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var net = go.GetComponent<NetworkObject>();
        net.Spawn(true);
        return net;
    }

    /// <summary>
    /// The game's version alerts enemies in range that can hear it. This stub only prints the noise
    /// and ignores timesPlayedInSameSpot and noiseID.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => Engine.Say($"noise at {GameWorld.Fmt(noisePosition)} range {noiseRange:0.#} loudness {noiseLoudness:0.##}"
                      + (noiseIsInsideClosedShip ? " (muffled in the ship)" : ""));

    /// <summary>Host: turns the facility's power off or on, everywhere.</summary>
    public void SwitchPower(bool on)
    {
        ApplyPower(on);
        GameSync.SendPower(on);
    }

    internal void ApplyPower(bool on)
    {
        powerOn = on;
        foreach (var box in FindObjectsOfType<BreakerBox>()) box.isPowerOn = on;
        Engine.Say(on ? "power on" : "power off");
    }

    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        if (!scrapCollectedThisRound.Contains(scrapObject)) scrapCollectedThisRound.Add(scrapObject);
    }
}
