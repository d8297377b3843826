/*
 * Turns a present's outcome into items that are spawned on the network by the host. Drop seeds a
 * System.Random from the opening's seed and outcome and asks PresentRules for a scrap value. It
 * then picks items for the outcome case through Scrap, Best or Named and hands each one to Item.
 * Scrap and Best prefer the current moon's scrap table, then the fixed travel list, and finally
 * the catalog socks. Item places the object, in a ring when several drop together, sets its scrap
 * value, spawns it and broadcasts the value and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Presents.Rules;
using Unity.Netcode;
using UnityEngine;

namespace Presents {
    /// <summary>
    /// What comes out of a present, and where it lands. The host picks the items and the scrap
    /// values, spawns them on the network and tells everyone whose value it was, so a client's
    /// verdict is never a reason for a bill to disagree with what was in the box.
    /// </summary>
    internal static class Loot {
        /// <summary>Scrap to fall back on where the moon has none of its own to offer.</summary>
        private static readonly string[] TravelScrap = {
            "Big bolt", "Metal sheet", "Steering wheel", "V-type engine", "Cash register"
        };

        /// <summary>
        /// Name lists that Named looks up. Names not found in the game's item list are skipped.
        /// </summary>
        private static readonly string[] Basic = { "Flashlight", "Walkie-talkie", "Spray paint" };
        private static readonly string[] Good = { "Pro-flashlight", "Shovel", "Stun grenade", "TZP-Inhalant" };
        private static readonly string[] Ammo = { "Pistol ammo", "Shell box", "Rifle ammo" };
        /// <summary>
        /// A single name that I3 wraps in an array so it can go through Named like the lists.
        /// </summary>
        private const string Bat = "Metal bat";

        internal static void Drop(Opening o, Outcome outcome) {
            // The same seed and outcome always give the same picks. For example, seed 10 with an
            // outcome whose cast is 3 gives 313. In the default unchecked context a large seed
            // wraps instead of throwing.
            System.Random random = new System.Random(o.Seed * 31 + (int)outcome);
            RoundManager rm = RoundManager.Instance;
            // Falls back to a 0.4 multiplier when there is no RoundManager.
            double multiplier = rm != null ? rm.scrapValueMultiplier : 0.4;
            int value = PresentRules.LootValue(outcome, o.Seed, multiplier, Options.ValueMultiplier);

            switch (outcome) {
                case Outcome.S1: case Outcome.S2: case Outcome.S3: case Outcome.H2:
                    // One scrap pick that carries the whole value.
                    Item(o, Scrap(random), value, 0, 1);
                    break;
                case Outcome.S4: case Outcome.H3:
                    // Each piece of the split gets its own scrap pick and ring slot, so the pile's
                    // length decides how many drop.
                    int[] pile = PresentRules.SplitPile(value, o.Seed);
                    for (int i = 0; i < pile.Length; i++) {
                        Item(o, Scrap(random), pile[i], i, pile.Length);
                    }
                    break;
                case Outcome.J1:
                    Item(o, Best(), value, 0, 1);
                    break;
                // These drop with value 0, and Item only sets a value on scrap anyway.
                case Outcome.I1: Item(o, Named(Basic, random), 0, 0, 1); break;
                case Outcome.I2: Item(o, Named(Good, random), 0, 0, 1); break;
                case Outcome.I3:
                    // Either side can come back null when none of its names exist, so Good is the
                    // second choice. If Good is also null, Item logs a warning and drops nothing.
                    Item i3 = random.Next(2) == 0 ? Named(new[] { Bat }, random) : Named(Ammo, random);
                    Item(o, i3 ?? Named(Good, random), 0, 0, 1);
                    break;
                case Outcome.I4: {
                    // Living, controlled players, clamped to 1–4. Six players give 4, and none
                    // still gives 1. Each drop draws its own name.
                    int count = Mathf.Clamp(StartOfRound.Instance.allPlayerScripts
                        .Count(p => p != null && p.isPlayerControlled && !p.isPlayerDead), 1, 4);
                    for (int i = 0; i < count; i++) {
                        Item(o, Named(Basic, random), 0, i, count);
                    }
                    break;
                }
                case Outcome.P2:
                    Item(o, Catalog.Coal.Item, value, 0, 1);
                    break;
                case Outcome.P4:
                    Item(o, Catalog.Socks.Item, value, 0, 1);
                    break;
                // Everything else drops nothing: the buff, the weather, the hazard is the reward.
            }
        }

        /// <summary>
        /// Accepts only scrap that can be spawned on the network and grabbed. It rejects anything
        /// with a GiftBoxItem component and anything Debug.Ours claims.
        /// </summary>
        private static bool Usable(Item i) {
            return i != null
                && i.isScrap
                && i.spawnPrefab != null
                && i.spawnPrefab.GetComponent<NetworkObject>() != null
                && i.spawnPrefab.GetComponent<GrabbableObject>() != null
                && i.spawnPrefab.GetComponent<GiftBoxItem>() == null
                && !Debug.Ours(i);
        }

        /// <summary>The scrap that can be found on the current moon, by its rarity weight. Null somewhere there isn't any.</summary>
        private static List<SpawnableItemWithRarity> MoonScrap() {
            if (!HostSide.OnActiveMoon()) return null;
            List<SpawnableItemWithRarity> table = StartOfRound.Instance.currentLevel.spawnableScrap;
            // Entries with zero rarity are removed, so the weighted roll in Scrap never lands on
            // them and an all-zero table counts as empty.
            return table == null ? null : table.Where(s => s != null && s.rarity > 0 && Usable(s.spawnableItem)).ToList();
        }

        private static List<Item> FallbackScrap() {
            return StartOfRound.Instance.allItemsList.itemsList
                .Where(i => Usable(i) && TravelScrap.Contains(i.itemName, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        private static Item Scrap(System.Random random) {
            List<SpawnableItemWithRarity> table = MoonScrap();
            if (table != null && table.Count > 0) {
                // A weighted pick. With rarities 10 and 30 the roll is in 0–39. A roll of 25
                // becomes 15, then -15, so the second entry wins. Each entry's chance is its
                // rarity over the total.
                int roll = random.Next(table.Sum(s => s.rarity));
                foreach (SpawnableItemWithRarity s in table) {
                    roll -= s.rarity;
                    if (roll < 0) return s.spawnableItem;
                }
            }
            List<Item> fallback = FallbackScrap();
            // When no travel scrap exists either, the catalog socks item is used.
            return fallback.Count > 0 ? fallback[random.Next(fallback.Count)] : Catalog.Socks.Item;
        }

        private static Item Best() {
            List<SpawnableItemWithRarity> table = MoonScrap();
            // The highest maxValue on the moon wins. An empty moon table yields null and falls
            // through to the travel scrap, then to socks.
            return (table != null
                    ? table.OrderByDescending(s => s.spawnableItem.maxValue).Select(s => s.spawnableItem).FirstOrDefault()
                    : null)
                ?? FallbackScrap().OrderByDescending(i => i.maxValue).FirstOrDefault()
                ?? Catalog.Socks.Item;
        }

        private static Item Named(string[] names, System.Random random) {
            var items = new List<Item>();
            foreach (string n in names) {
                // Takes the first case-insensitive name match per entry. Unlike Usable, this does
                // not require the item to be scrap.
                Item i = StartOfRound.Instance.allItemsList.itemsList
                    .FirstOrDefault(it => it != null && it.spawnPrefab != null && string.Equals(it.itemName, n, StringComparison.OrdinalIgnoreCase));
                if (i != null) items.Add(i);
            }
            // Null when none of the names were found. Callers either fall back or let Item warn.
            return items.Count > 0 ? items[random.Next(items.Count)] : null;
        }

        private static void Item(Opening o, Item item, int value, int index, int count) {
            // A null item, or one with no prefab, is logged and skipped.
            if (item == null || item.spawnPrefab == null) {
                Plugin.Log.LogWarning($"{o.Outcome}: nothing to drop.");
                return;
            }

            Transform anchor = StartOfRound.Instance.elevatorTransform;
            // Ship openings store a position local to the ship, so the drop follows the ship
            // wherever it has moved. The drop is raised 0.25 above that point.
            Vector3 spot = (o.OnShip ? anchor.TransformPoint(o.ShipLocal) : o.Position) + Vector3.up * 0.25f;
            // Several together in a ring, but never on the other side of a wall.
            if (count > 1) {
                // Slots are spread evenly around the circle, and LookSeed/4096 turns the whole
                // ring. With count 4, index 1 and LookSeed 0, a is π/2, so the offset is (0, 0,
                // 0.4).
                float a = (index + o.LookSeed / 4096f) * Mathf.PI * 2f / count;
                Vector3 ring = spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.4f;
                // If a collider or room blocks the line, the item stays at the centre spot.
                if (!Physics.Linecast(spot, ring, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore)) {
                    spot = ring;
                }
            }

            try {
                GameObject obj = UnityEngine.Object.Instantiate(item.spawnPrefab, spot, Quaternion.identity,
                    o.OnShip ? anchor : null);
                GrabbableObject grab = obj.GetComponent<GrabbableObject>();
                grab.fallTime = 0f; // rests where it lands instead of dropping again
                grab.isInFactory = !o.Outside;
                if (item.isScrap) grab.SetScrapValue(value);
                obj.GetComponent<NetworkObject>().Spawn();

                // Deferred only when the opening is in the ship during the ship phase. The flag is
                // passed through to BroadcastLoot.
                bool deferred = o.InShip && StartOfRound.Instance.inShipPhase;
                OutcomeNet.BroadcastLoot(grab, item.isScrap ? value : 0,
                    o.OnShip ? anchor.InverseTransformPoint(spot) : spot, o, deferred);
            } catch (Exception e) {
                // Each Item call catches its own failure, so the rest of a pile still drops.
                Plugin.Log.LogError($"{item.itemName} didn't drop: {e}");
            }
        }
    }
}
