/*
 * Picks and spawns the enemies that come out of a present. Choose asks Pool for the types allowed
 * on the opening's side (or only the small ones), then fills each enemy slot by drawing types at
 * random until FindSpot finds a nav-mesh spot for one, unless Debug.ForcedEnemy replaces the draw.
 * FindSpot measures distances along nav-mesh paths through PathLength and checks each same-side
 * player with Fair. Spawn later creates each planned enemy, turns it toward a given point and adds
 * its power to the round's budget. Pool and Choose rebuild the type lookup from Known on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Presents;

// Krampus: enemies out of a present. They keep their distance from every player on
// the same side; indoors they also come out of line of sight.
internal static class Enemies
{
    /// <summary>
    /// Names are matched against an enemy's enemyName or its asset name, ignoring case, through the
    /// dictionary that Known builds.
    /// </summary>
    static readonly string[] Inside = { "Blob", "Butler", "Centipede", "Crawler", "Flowerman", "Hoarding bug",
        "Jester", "Masked", "Nutcracker", "Puffer", "Bunker Spider", "Spring" };
    static readonly string[] Outside = { "MouthDog", "Baboon hawk", "ForestGiant", "Feiopar" };
    /// <summary>
    /// When small enemies are asked for, only these names from the side's list are used, and
    /// ExtraTypes from the config is skipped.
    /// </summary>
    static readonly string[] Small = { "Centipede", "Hoarding bug", "Puffer", "Baboon hawk" };

    // The vanilla names that can come out of a present.
    internal static string[] Names() => Inside.Concat(Outside).ToArray();

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null list gives an empty array, and blanks are dropped: " Blob, ,Jester " gives ["Blob",
    /// "Jester"].
    /// </summary>
    internal static string[] Split(string list) => (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

    /// <summary>
    /// Each type is stored under both its enemyName and its asset name. The first entry for a key
    /// wins, so the levels' lists come before types found by FindObjectsOfTypeAll. Types with no
    /// prefab or no enemyName are left out.
    /// </summary>
    static Dictionary<string, EnemyType> Known()
    {
        var found = new Dictionary<string, EnemyType>(StringComparer.OrdinalIgnoreCase);
        void Add(EnemyType t)
        {
            if (t == null || t.enemyPrefab == null || string.IsNullOrEmpty(t.enemyName)) return;
            if (!found.ContainsKey(t.enemyName)) found[t.enemyName] = t;
            if (!found.ContainsKey(t.name)) found[t.name] = t;
        }
        foreach (var level in StartOfRound.Instance.levels)
        {
            if (level == null) continue;
            foreach (var e in level.Enemies) Add(e?.enemyType);
            foreach (var e in level.OutsideEnemies) Add(e?.enemyType);
        }
        foreach (var t in Resources.FindObjectsOfTypeAll<EnemyType>()) Add(t);
        return found;
    }

    /// <summary>
    /// Counts spawned enemies of this exact type that are not dead.
    /// </summary>
    static int Living(EnemyType t) =>
        RoundManager.Instance.SpawnedEnemies.Count(e => e != null && e.enemyType == t && !e.isEnemyDead);

    /// <summary>
    /// The order of names is kept. A type reached through two names is added once, which the
    /// Contains check enforces.
    /// </summary>
    static List<EnemyType> Pool(bool outside, bool small)
    {
        var known = Known();
        string[] blocked = Split(Options.Blocklist);
        var names = (outside ? Outside : Inside).Where(n => !small || Small.Contains(n)).ToList();
        if (!small) names.AddRange(Split(Options.ExtraTypes));
        var found = new List<EnemyType>();
        foreach (string n in names)
        {
            if (!known.TryGetValue(n, out var t) || found.Contains(t)) continue;
            if (!Allowed(t, outside)) continue;
            // A blocklist entry may name either the enemyName or the asset name.
            if (blocked.Any(b => Same(b, t.enemyName) || Same(b, t.name))) continue;
            found.Add(t);
        }
        return found;
    }

    /// <summary>
    /// A type must belong to the requested side, must not need nest objects, and must be below its
    /// MaxCount right now.
    /// </summary>
    static bool Allowed(EnemyType t, bool outside) =>
        t.isOutsideEnemy == outside && !t.requireNestObjectsToSpawn && Living(t) < t.MaxCount;

    internal struct Plan { internal EnemyType Type; internal Vector3 At; }

    /// <summary>
    /// The result can hold fewer than count plans: filling stops at the first slot that no type can
    /// fill.
    /// </summary>
    internal static List<Plan> Choose(Opening o, int count, bool small)
    {
        var done = new List<Plan>();
        var pool = Pool(o.Outside, small);
        EnemyType forced = null;
        if (Debug.ForcedEnemy != null)
        {
            // A forced enemy that is unknown, on the wrong side or already at its cap is ignored,
            // and the normal pool is used.
            if (Known().TryGetValue(Debug.ForcedEnemy, out var pick) && Allowed(pick, o.Outside)) forced = pick;
            else Plugin.Log.LogInfo($"{Debug.ForcedEnemy} can't spawn {(o.Outside ? "outdoors" : "indoors")} now; using the normal pool.");
        }
        for (int i = 0; i < count; i++)
        {
            bool made = false;
            // Each slot draws from a fresh copy, so a type that failed for one slot can be tried
            // again for the next.
            var order = new List<EnemyType>(pool);
            while (!made)
            {
                EnemyType type;
                if (forced != null) type = forced;
                else if (order.Count > 0) { int k = UnityEngine.Random.Range(0, order.Count); type = order[k]; order.RemoveAt(k); }
                else break;
                // Count what this opening already plans, or a crate can exceed MaxCount.
                int planned = done.Count(p => p.Type == type);
                // A forced type that cannot be placed ends the slot with no fallback to the pool.
                // Otherwise the next random type is tried.
                if (Living(type) + planned >= type.MaxCount || !FindSpot(o, type, done, out var at)) { if (forced != null) break; continue; }
                done.Add(new Plan { Type = type, At = at });
                made = true;
            }
            if (!made) break;
        }
        return done;
    }

    // 14 to 28m inside, 20 to 40m outside (30 to 45m for a giant), and no closer than
    // the minimum to any player on the same side.
    static bool FindSpot(Opening o, EnemyType type, List<Plan> others, out Vector3 spot)
    {
        spot = default;
        var rm = RoundManager.Instance;
        // Measured on the nav network, so a river or a ridge does not make a present too close or too far.
        float min = o.Outside ? 20f : 14f;
        float max = o.Outside ? 40f : 28f;
        // A ForestGiant uses 30 to 45m on either side, because this override runs after the side
        // is chosen.
        if (type.enemyName == "ForestGiant") { min = 30; max = 45; }
        // The mask limits sampling and pathing to the areas this type's size can walk.
        int mask = rm.GetLayermaskForEnemySizeLimit(type, false, -1);
        var nodes = o.Outside ? rm.outsideAINodes : rm.insideAINodes;
        if (nodes == null || nodes.Length == 0) return false;
        var players = StartOfRound.Instance.allPlayerScripts
            .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != o.Outside).ToList();
        // The opener matters only while it is a living, controlled player on the same side.
        bool opener = o.Opener != null && players.Contains(o.Opener);
        foreach (var node in nodes.Where(n => n != null).OrderBy(_ => UnityEngine.Random.value))
        {
            // Straight-line pre-filter. The 8m of slack allows for the random offset and the 5m
            // sample radius, because the path length is checked below anyway.
            if (Vector3.Distance(node.transform.position, o.Position) > max + 8) continue;
            // Jitters the node up to 4m on each flat axis, then snaps to the nav mesh within 5m.
            if (!NavMesh.SamplePosition(node.transform.position + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0, UnityEngine.Random.Range(-4f, 4f)), out var hit, 5f, mask)) continue;
            var at = hit.position;
            // Keeps spots at least 4m apart from enemies already planned for this opening.
            if (others.Any(p => Vector3.Distance(p.At, at) < 4)) continue;
            float path = PathLength(o.Position, at, mask);
            // Outdoors a missing path falls back to straight distance. Indoors -1 stays below min,
            // so the spot is dropped.
            if (path < 0 && o.Outside) path = Vector3.Distance(o.Position, at);
            if (path < min || path > max) continue;
            if (players.Any(p => !Fair(p, at, min, mask, o.Outside))) continue;
            // Outdoors, a spot within 25m and inside 60° of the opener's view is skipped.
            if (o.Outside && opener && InFront(o.Opener, at)) continue;
            spot = at;
            return true;
        }
        return false;
    }

    // Indoors a spot within 60m must also be hidden from the player's view.
    static bool Fair(PlayerControllerB p, Vector3 at, float min, int mask, bool outside)
    {
        float flat = Vector3.Distance(p.transform.position, at);
        // Indoors a close straight-line distance is forgiven when the walk is long: with min 14,
        // flat 10 and path 30, the spot passes. An unreachable spot (-1) passes too.
        if (flat < min)
        {
            if (outside) return false;
            float path = PathLength(p.transform.position, at, mask);
            if (path >= 0 && path < min) return false;
        }
        if (outside) return true;
        // Past 60m straight-line no view check is made. Closer than that, the line from the camera
        // to 1m above the spot must hit level geometry.
        return flat > 60 || Physics.Linecast(p.gameplayCamera.transform.position, at + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    // In front of CAMERA direction.
    static bool InFront(PlayerControllerB p, Vector3 at)
    {
        var to = at - p.transform.position;
        return to.magnitude < 25 && Vector3.Angle(p.gameplayCamera.transform.forward, to) < 60;
    }

    /// <summary>
    /// Returns -1 when the start cannot be snapped within 5m or the path is not complete. Otherwise
    /// it sums the segments between path corners.
    /// </summary>
    static float PathLength(Vector3 from, Vector3 to, int mask)
    {
        if (!NavMesh.SamplePosition(from, out var a, 5f, mask)) return -1;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(a.position, to, mask, path) || path.status != NavMeshPathStatus.PathComplete) return -1;
        float sum = 0;
        for (int i = 1; i < path.corners.Length; i++) sum += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        return sum;
    }

    /// <summary>
    /// True when any living, controlled player stands within 8m.
    /// </summary>
    internal static bool Crowded(Vector3 at) =>
        StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, at) < 8);

    internal static void Spawn(Plan plan, Vector3 facing)
    {
        var rm = RoundManager.Instance;
        var dir = facing - plan.At;
        // Yaw from +z toward the facing point: a direction of (1,0,0) gives 90°.
        float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        rm.SpawnEnemyGameObject(plan.At, angle, -1, plan.Type);
        // The power goes into the budget of the type's own side, inside or outside.
        if (plan.Type.isOutsideEnemy) rm.currentOutsideEnemyPower += plan.Type.PowerLevel;
        else rm.currentEnemyPower += plan.Type.PowerLevel;
        // Updates the same counters that a normal spawn would.
        plan.Type.numberSpawned++;
        plan.Type.hasSpawnedAtLeastOne = true;
        Plugin.Verbose($"{plan.Type.enemyName} out of a present at {plan.At}.");
    }
}
