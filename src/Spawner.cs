/*
 * Places a day's presents on the host. PlaceDay stops when out of season; otherwise it has
 * PresentRules plan the kinds from the level's maximum scrap and the map seed. Place then assigns
 * each kind to an unused scrap spawn site that is clear of loose items. Spawn instantiates the
 * prefab, seeds and prices it, and spawns it on the network.
 */
using Presents.Rules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Presents;

internal static class Spawner
{
    internal static void PlaceDay()
    {
        var sor = StartOfRound.Instance;
        bool season = Options.YearRound || Plugin.Xmas.On;
        if (!season) { Plugin.Verbose("No presents: out of season (" + Plugin.Xmas.Why + ")."); return; }

        var kinds = PresentRules.PlanDay(RoundManager.Instance.currentLevel.maxScrap,
            sor.randomMapSeed, Options.Weights, Options.AmountMultiplier, Options.MaxPerDay);
        int placed = Place(kinds, sor.randomMapSeed);

        Plugin.Log.LogInfo($"{placed} of {kinds.Length} presents placed " +
            $"({String.Join(", ", kinds)}).");
    }

    internal static int Place(IList<PresentKind> kinds, int placeSeed)
    {
        var rm = RoundManager.Instance;
        // A map-seeded generator makes the site order and the in-range positions repeat for the
        // same map seed.
        var random = new System.Random(placeSeed + 41700);
        // Positions of loose items count as taken, and items being held are ignored.
        var taken = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld)
            .Select(g => g.transform.position).ToList();
        // Sites with spawnedItemsCopyPosition false sort first (false before true), and each group
        // is shuffled.
        var spots = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Where(s => !s.spawnUsed)
            .OrderBy(s => s.spawnedItemsCopyPosition).ThenBy(_ => random.Next()).ToList();

        int placed = 0;
        foreach (var kind in kinds)
        {
            // A kind uses up sites until one fits, and a rejected site is removed too; once the
            // sites run out, the remaining kinds go unplaced.
            while (spots.Count > 0)
            {
                var site = spots[0];
                spots.RemoveAt(0);
                var at = site.transform.position;

                // Range sites get a random navmesh point inside their box, lifted 0.1, while
                // copy-position sites are used exactly.
                if (!site.spawnedItemsCopyPosition)
                    at = rm.GetRandomNavMeshPositionInBoxPredictable(at, site.itemSpawnRange,
                        default(NavMeshHit), random, -8193) + Vector3.up * 0.1f;

                // A squared distance under 0.8 means within about 0.89 units of a taken spot.
                if (taken.Any(t => (t - at).sqrMagnitude < 0.8f)) continue;

                // Only copy-position sites are marked used, matching how they are filtered above.
                if (site.spawnedItemsCopyPosition) site.spawnUsed = true;
                var seed = UnityEngine.Random.Range(1, int.MaxValue);
                // If the prefab is missing, this kind is skipped and its site stays consumed.
                if (Spawn(kind, at, random.Next(360), seed, null) == null) break;
                taken.Add(at);
                placed++;
                break;
            }
        }
        return placed;
    }

    internal static PresentItem Spawn(PresentKind kind, Vector3 at, float yaw, int seed, Transform parent)
    {
        var def = Catalog.Of(kind);
        // A null return tells Place that this kind has no built prefab.
        if (def.Prefab == null) return null;
        var go = UnityEngine.Object.Instantiate(def.Prefab, at, Quaternion.Euler(0, yaw, 0), parent);
        var p = go.GetComponent<PresentItem>();
        p.fallTime = 0;
        p.SetSeed(seed);
        p.SetScrapValue(PresentRules.ShutValue(kind, seed, RoundManager.Instance.scrapValueMultiplier,
            Options.ValueMultiplier));
        // Spawning under a parent marks the present as in the ship rather than in the factory.
        if (parent != null) { p.isInElevator = true; p.isInShipRoom = true; p.isInFactory = false; }
        go.GetComponent<Unity.Netcode.NetworkObject>().Spawn(false);
        return p;
    }
}
