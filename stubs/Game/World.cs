// Stand-in for the game: the prefabs, the moons and the small world (ship, outside, facility).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace StandIn;

/// <summary>
/// Builds what the game would load from its assets. Layout (metres, y up):
/// ship room x -4..4, z -6..6 around the ship origin (0, 0, 0), door gap at z = 6, x -1..1;
/// outside ground y = 0 over x -60..60, z -60..100 (a drop past its edges);
/// facility floor y = -200 over x -40..40, z -40..40, split into 16 rooms of 20 m by walls with 2 m doors.
/// </summary>
public static class GameWorld
{
    public const int Mask = (1 << 0) | (1 << 8) | (1 << 11);   // Default, Room, Colliders
    public const float InsideY = -200f, InsideBelow = -100f;
    public static readonly Vector3 OutsideSpot = new Vector3(0f, 0f, 14f), InsideSpot = new Vector3(-30f, InsideY, -30f);
    const int RoomLayer = 8, PropsLayer = 6;

    public static AllItemsList Items;
    public static SelectableLevel[] Levels;
    public static EnemyType[] EnemyTypes;
    public static GameObject[] PlayerPrefabs = new GameObject[4];
    public static GameObject Explosion;
    public static Transform Ship;
    public static Collider ShipBounds;
    public static GameObject[] OutsideNodes, InsideNodes;
    static GameObject _prefabs, _scene;

    public static string Fmt(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

    public static Item Find(string itemName) => Items.itemsList.FirstOrDefault(i => i != null && i.itemName == itemName);

    // name, kind (g gift, l apparatus, s scrap, t tool), two-handed, pounds, raw min, raw max (value = raw * 0.4 for scrap, price for tools)
    static readonly (string name, char kind, bool two, float lb, int min, int max)[] ItemTable =
    {
        ("Gift", 'g', false, 5, 44, 140), ("Apparatus", 'l', true, 31, 200, 200),
        ("Big bolt", 's', false, 18, 20, 32), ("Metal sheet", 's', false, 23, 25, 40), ("Steering wheel", 's', false, 15, 30, 50),
        ("V-type engine", 's', true, 16, 40, 80), ("Cash register", 's', true, 84, 80, 160), ("Large axle", 's', true, 16, 45, 90),
        ("Brass bell", 's', false, 24, 48, 80), ("Gold bar", 's', false, 77, 102, 210), ("Toy robot", 's', false, 22, 56, 88),
        ("Rubber Ducky", 's', false, 1, 5, 20),
        ("Flashlight", 't', false, 0, 15, 15), ("Walkie-talkie", 't', false, 0, 12, 12), ("Spray paint", 't', false, 0, 50, 50),
        ("Pro-flashlight", 't', false, 5, 25, 25), ("Shovel", 't', false, 8, 30, 30), ("Stun grenade", 't', false, 5, 30, 30),
        ("TZP-Inhalant", 't', false, 0, 120, 120), ("Pistol ammo", 't', false, 0, 10, 10), ("Shell box", 't', false, 0, 15, 15),
        ("Rifle ammo", 't', false, 0, 20, 20), ("Metal bat", 't', false, 12, 60, 60),
    };

    // enemyName (as Enemies.cs), asset name (as MenuHooks.Known), outside, max count, power
    static readonly (string name, string asset, bool outside, int max, float power)[] EnemyTable =
    {
        ("Blob", "Blob", false, 2, 1), ("Butler", "Butler", false, 3, 2), ("Centipede", "Centipede", false, 4, 1),
        ("Crawler", "Crawler", false, 3, 3), ("Flowerman", "Flowerman", false, 1, 3), ("Hoarding bug", "HoarderBug", false, 5, 1),
        ("Jester", "Jester", false, 1, 3), ("Masked", "MaskedPlayerEnemy", false, 2, 1), ("Nutcracker", "Nutcracker", false, 2, 1),
        ("Puffer", "Puffer", false, 3, 1), ("Bunker Spider", "SandSpider", false, 1, 2), ("Spring", "SpringMan", false, 2, 1),
        ("MouthDog", "MouthDog", true, 3, 2), ("Baboon hawk", "BaboonHawk", true, 8, 0.5f), ("ForestGiant", "ForestGiant", true, 3, 2),
        ("Feiopar", "Puma", true, 2, 2),
    };

    /// <summary>Fixed prefab ids, the same in every process: items 0x47000001.., enemies 0x47000101.., players 0x47000201...</summary>
    public const uint ItemHash = 0x47000001, EnemyHash = 0x47000101, PlayerHash = 0x47000201;

    static readonly FieldInfo HashField = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic);

    static NetworkObject Net(GameObject go, uint hash)
    {
        var net = go.AddComponent<NetworkObject>();
        // Netcode normally writes this private hash into a prefab when the editor saves it as an
        // asset; this stub has no assets, so it sets the hash by reflection from the fixed ids
        // above, and every process that calls BuildPrefabs gets matching ids.
        HashField.SetValue(net, hash);
        net.AutoObjectParentSync = false;
        net.DontDestroyWithOwner = true;
        return net;
    }

    /// <summary>Every network prefab, registered with the NetworkManager; done once per process.</summary>
    public static void BuildPrefabs(NetworkManager nm)
    {
        if (_prefabs != null) return;
        _prefabs = new GameObject("Game.Prefabs");
        _prefabs.SetActive(false);   // prefabs stay dormant; their copies are active
        Object.DontDestroyOnLoad(_prefabs);
        Items = ScriptableObject.CreateInstance<AllItemsList>();
        var group = ScriptableObject.CreateInstance<ItemGroup>();

        for (int i = 0; i < ItemTable.Length; i++)
        {
            var d = ItemTable[i];
            bool scrap = d.kind != 't';
            var root = new GameObject(d.name);
            root.transform.SetParent(_prefabs.transform, false);
            root.layer = PropsLayer;
            root.tag = "PhysicsProp";
            Net(root, ItemHash + (uint)i);
            root.AddComponent<AudioSource>().playOnAwake = false;
            var col = root.AddComponent<BoxCollider>();
            col.size = d.two ? new Vector3(0.8f, 0.6f, 0.8f) : new Vector3(0.4f, 0.3f, 0.4f);
            col.center = new Vector3(0f, col.size.y / 2f, 0f);
            col.isTrigger = true;   // props are not floors: rays and the nav mesh pass through them
            root.AddComponent<MeshFilter>();
            var mesh = root.AddComponent<MeshRenderer>();
            var scanGo = new GameObject("ScanNode");
            scanGo.transform.SetParent(root.transform, false);
            scanGo.layer = 22;
            var scan = scanGo.AddComponent<ScanNodeProperties>();
            scan.headerText = d.name;
            scan.subText = scrap ? "Value: $0" : "";
            scan.nodeType = scrap ? 2 : 0;

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = d.name.Replace(" ", "").Replace("-", "");
            item.itemName = d.name;
            item.itemId = i + 1;
            item.spawnPrefab = root;
            item.isScrap = scrap;
            item.twoHanded = item.twoHandedAnimation = d.two;
            item.weight = 1f + d.lb / 105f;
            if (scrap) { item.minValue = d.min; item.maxValue = d.max; } else item.creditsWorth = d.min;
            item.grabAnim = d.two ? "HoldLung" : "HoldSmall";
            item.grabAnimationTime = d.two ? 0.6f : 0f;
            item.isConductiveMetal = d.name.Contains("Metal") || d.name == "Big bolt" || d.name == "Gold bar";
            item.saveItemVariable = d.kind == 'g';
            item.requiresBattery = d.name.Contains("flashlight") || d.name == "Walkie-talkie";
            item.spawnPositionTypes.Add(group);
            item.toolTips = scrap ? new string[0] : new[] { "Use : [LMB]" };

            GrabbableObject g = d.kind == 'g' ? root.AddComponent<GiftBoxItem>()
                : d.kind == 'l' ? root.AddComponent<LungProp>() : (GrabbableObject)root.AddComponent<PhysicsProp>();
            g.itemProperties = item;
            g.mainObjectRenderer = mesh;
            Items.itemsList.Add(item);
            nm.AddNetworkPrefab(root);
        }

        EnemyTypes = new EnemyType[EnemyTable.Length];
        for (int i = 0; i < EnemyTable.Length; i++)
        {
            var d = EnemyTable[i];
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = d.asset;
            t.enemyName = d.name;
            t.isOutsideEnemy = d.outside;
            t.MaxCount = d.max;
            t.PowerLevel = d.power;
            var root = new GameObject(d.asset);
            root.transform.SetParent(_prefabs.transform, false);
            root.layer = 19;
            Net(root, EnemyHash + (uint)i);
            root.AddComponent<EnemyAI>().enemyType = t;
            t.enemyPrefab = root;
            EnemyTypes[i] = t;
            nm.AddNetworkPrefab(root);
        }

        for (int slot = 0; slot < 4; slot++)
        {
            // One prefab per slot, so a joining client knows each player's slot from the prefab alone.
            var root = new GameObject("Player" + (slot == 0 ? "" : $" ({slot})"));
            root.transform.SetParent(_prefabs.transform, false);
            root.layer = 3;
            root.tag = "Player";
            Net(root, PlayerHash + (uint)slot);
            var cc = root.AddComponent<CharacterController>();
            var pc = root.AddComponent<PlayerControllerB>();
            pc.playerClientId = (ulong)slot;
            pc.thisController = cc;
            pc.quickMenuManager = root.AddComponent<QuickMenuManager>();
            var cam = new GameObject("MainCamera");
            cam.transform.SetParent(root.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            pc.gameplayCamera = cam.AddComponent<Camera>();
            var audio = new GameObject("ItemAudio");
            audio.transform.SetParent(root.transform, false);
            pc.itemAudio = audio.AddComponent<AudioSource>();
            PlayerPrefabs[slot] = root;
            nm.AddNetworkPrefab(root);
        }

        Explosion = new GameObject("Explosion");
        Explosion.transform.SetParent(_prefabs.transform, false);
        Explosion.AddComponent<AudioSource>();

        Levels = new[]
        {
            Level("41 Experimentation", "Level1Experimentation", 8, 12,
                new[] { ("Big bolt", 40), ("Metal sheet", 30), ("Large axle", 15), ("Brass bell", 20), ("Rubber Ducky", 10), ("Gift", 4) },
                new[] { "Centipede", "Hoarding bug", "Crawler", "Flowerman", "Blob", "Puffer", "Bunker Spider", "Spring" },
                new[] { "MouthDog", "Baboon hawk" }),
            Level("85 Rend", "Level5Rend", 12, 18,
                new[] { ("Gold bar", 8), ("Toy robot", 30), ("Cash register", 12), ("Brass bell", 30), ("V-type engine", 15), ("Steering wheel", 20), ("Gift", 6) },
                new[] { "Jester", "Masked", "Nutcracker", "Butler", "Spring", "Hoarding bug", "Centipede" },
                new[] { "ForestGiant", "MouthDog", "Feiopar" }),
            Level("71 Gordion", "CompanyBuilding", 0, 0, new (string, int)[0], new string[0], new string[0]),
        };
        Levels[2].spawnEnemiesAndScrap = false;
    }

    static SelectableLevel Level(string planet, string scene, int min, int max, (string item, int rarity)[] scrap, string[] inside, string[] outside)
    {
        var l = ScriptableObject.CreateInstance<SelectableLevel>();
        l.name = scene.Replace("Level", "") + "Level";
        l.PlanetName = planet;
        l.sceneName = scene;
        l.minScrap = min;
        l.maxScrap = max;
        foreach (var (item, rarity) in scrap) l.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = Find(item), rarity = rarity });
        EnemyType T(string n) => EnemyTypes.First(t => t.enemyName == n);
        foreach (var n in inside) l.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = T(n) });
        foreach (var n in outside) l.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = T(n) });
        return l;
    }

    static void Box(Transform parent, string name, Vector3 centre, Vector3 size, int layer = RoomLayer, bool trigger = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = centre;
        go.layer = layer;
        var c = go.AddComponent<BoxCollider>();
        c.size = size;
        c.isTrigger = trigger;
    }

    static GameObject Node(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.tag = name;
        return go;
    }

    /// <summary>The scene of a lobby: ship, outside, facility, nodes, scrap spots and the breaker.</summary>
    public static void BuildScene()
    {
        DestroyScene();
        _scene = new GameObject("Environment");
        var env = _scene.transform;

        var ship = new GameObject("HangarShip");
        ship.transform.SetParent(env, false);
        Ship = ship.transform;
        Box(Ship, "ShipFloor", new Vector3(0f, -0.25f, 0f), new Vector3(8.4f, 0.5f, 12.4f), 11);
        Box(Ship, "WallLeft", new Vector3(-4.1f, 2f, 0f), new Vector3(0.2f, 4f, 12.4f), 11);
        Box(Ship, "WallRight", new Vector3(4.1f, 2f, 0f), new Vector3(0.2f, 4f, 12.4f), 11);
        Box(Ship, "WallBack", new Vector3(0f, 2f, -6.1f), new Vector3(8.4f, 4f, 0.2f), 11);
        Box(Ship, "WallFrontLeft", new Vector3(-2.6f, 2f, 6.1f), new Vector3(3.2f, 4f, 0.2f), 11);
        Box(Ship, "WallFrontRight", new Vector3(2.6f, 2f, 6.1f), new Vector3(3.2f, 4f, 0.2f), 11);
        Box(Ship, "ShipInnerRoomBounds", new Vector3(0f, 2f, 0f), new Vector3(8f, 4f, 12f), 2, true);
        ShipBounds = Ship.Find("ShipInnerRoomBounds").GetComponent<Collider>();

        Box(env, "Ground", new Vector3(0f, -0.5f, 20f), new Vector3(120f, 1f, 160f));
        var outside = new List<GameObject>();
        for (int x = -50; x <= 50; x += 10)
            for (int z = -50; z <= 90; z += 10)
                if (Mathf.Abs(x) > 6 || Mathf.Abs(z) > 8) outside.Add(Node(env, "OutsideAINode", new Vector3(x, 0f, z)));
        OutsideNodes = outside.ToArray();

        var fac = new GameObject("Facility").transform;
        fac.SetParent(env, false);
        Box(fac, "Floor", new Vector3(0f, InsideY - 0.5f, 0f), new Vector3(80f, 1f, 80f));
        foreach (int s in new[] { -1, 1 })
        {
            Box(fac, "Wall", new Vector3(40.2f * s, InsideY + 2.5f, 0f), new Vector3(0.4f, 5f, 80.8f));
            Box(fac, "Wall", new Vector3(0f, InsideY + 2.5f, 40.2f * s), new Vector3(80.8f, 5f, 0.4f));
        }
        // Walls at -20, 0 and 20 both ways, each cut by a 2 m door in the middle of every room side.
        var cuts = new[] { (-40f, -31f), (-29f, -11f), (-9f, 9f), (11f, 29f), (31f, 40f) };
        foreach (float line in new[] { -20f, 0f, 20f })
            foreach (var (a, b) in cuts)
            {
                float mid = (a + b) / 2f, len = b - a;
                Box(fac, "Wall", new Vector3(line, InsideY + 2.5f, mid), new Vector3(0.4f, 5f, len));
                Box(fac, "Wall", new Vector3(mid, InsideY + 2.5f, line), new Vector3(len, 5f, 0.4f));
            }
        var inside = new List<GameObject>();
        foreach (float cx in new[] { -30f, -10f, 10f, 30f })
            foreach (float cz in new[] { -30f, -10f, 10f, 30f })
            {
                foreach (var (dx, dz) in new[] { (-5f, -5f), (5f, -5f), (-5f, 5f), (5f, 5f) })
                    inside.Add(Node(fac, "AINode", new Vector3(cx + dx, InsideY, cz + dz)));
                var fixedSpot = new GameObject("ScrapSpot").AddComponent<RandomScrapSpawn>();
                fixedSpot.transform.SetParent(fac, false);
                fixedSpot.transform.position = new Vector3(cx + 4f, InsideY + 0.3f, cz + 4f);
                fixedSpot.spawnedItemsCopyPosition = true;
                var ranged = new GameObject("ScrapSpot").AddComponent<RandomScrapSpawn>();
                ranged.transform.SetParent(fac, false);
                ranged.transform.position = new Vector3(cx - 4f, InsideY + 0.5f, cz - 4f);
                ranged.itemSpawnRange = 3f;
            }
        InsideNodes = inside.ToArray();
        var breaker = new GameObject("BreakerBox");
        breaker.transform.SetParent(fac, false);
        breaker.transform.position = new Vector3(-39.5f, InsideY + 1.5f, -25f);
        breaker.AddComponent<BreakerBox>();
    }

    public static void DestroyScene()
    {
        if (_scene != null) Object.Destroy(_scene);
        _scene = null;
    }

    /// <summary>Where a player stands for each place; x and z are world coordinates, ship-local for the ship.</summary>
    public static Vector3 Spot(string where, float? x, float? z)
    {
        switch (where)
        {
            case "ship": return Ship.TransformPoint(new Vector3(x ?? 0f, 0f, z ?? 0f));
            case "inside": return new Vector3(x ?? InsideSpot.x, InsideY, z ?? InsideSpot.z);
            default: return new Vector3(x ?? OutsideSpot.x, 0f, z ?? OutsideSpot.z);
        }
    }

    public static string Area(Vector3 at) =>
        at.y < InsideBelow ? "inside" : ShipBounds != null && ShipBounds.bounds.Contains(at + Vector3.up * 0.3f) ? "ship" : "outside";
}
