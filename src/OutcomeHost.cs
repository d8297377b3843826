/*
 * Runs present outcomes on the host in two steps. Prepare settles the outcome for the current
 * location and chooses enemy plans before anything is announced. Begin then queues the opening
 * with a due time, sending enemy warnings first when there are plans. Tick reveals due entries and
 * runs the lights-out timer. Reveal re-checks the location, broadcasts the reveal, drops loot,
 * spawns the planned enemies and applies buffs or hazards. The pending list, the lights-back time
 * and the darkened level are shared static state that Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Presents.Rules;
using UnityEngine;

namespace Presents {
    internal static class OutcomeHost {
        /// <summary>Time for the present to be seen opening before it pays out.</summary>
        private const float RevealSeconds = 0.8f;
        /// <summary>
        /// Durations in seconds: the H4 fuse, the H5 darkness and B4 buff, and the H6 bell.
        /// GroupRange is the distance within which B4 reaches players.
        /// </summary>
        private const float FuseSeconds = 3f;
        private const float DarkSeconds = 45f;
        private const float BellSeconds = 30f;
        private const float GroupRange = 12f;

        /// <summary>
        /// One queued opening. It keeps the enemy plans chosen before Begin and the level at Begin,
        /// so Reveal can tell whether the moon has changed.
        /// </summary>
        private sealed class Pending {
            internal Opening O;
            internal List<Enemies.Plan> Enemies;
            internal float At;
            internal SelectableLevel Level;
        }

        private static readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// -1 means no darkness timer is running. Checks test for a value above 0.
        /// </summary>
        private static float _lightsBackAt = -1f;
        private static SelectableLevel _darkLevel;

        internal static void Reset() {
            _pending.Clear();
            _lightsBackAt = -1f;
            _darkLevel = null;
        }

        /// <summary>
        /// H5 and H6 become S1. Every other outcome goes through WithoutEnemies.
        /// </summary>
        private static Outcome WithoutMoon(Outcome outcome) {
            switch (outcome) {
                case Outcome.H5: case Outcome.H6: return Outcome.S1;
                default: return Rules.Table.WithoutEnemies(outcome);
            }
        }

        /// <summary>
        /// Called when the present's time is up, before the warning goes out, so the outcome on
        /// the wire and on the bill is the one that actually happens.
        /// </summary>
        internal static void Prepare(Opening o) {
            // Plans are cleared first, so an earlier choice never survives a new Prepare.
            o.Plans = null;
            o.Outcome = ForLocation(o.Outcome);
            if (!Rules.Table.SpawnsEnemies(o.Outcome)) return;

            // H3 asks for two enemies and the others for one. Only H1 passes true as the third
            // argument.
            o.Plans = Enemies.Choose(o, o.Outcome == Outcome.H3 ? 2 : 1, o.Outcome == Outcome.H1);
            if (o.Plans.Count == 0) {
                Plugin.Verbose($"{o.Outcome}: no enemy or spot qualifies, loot only.");
                // With no usable plan, the outcome is downgraded before it is announced, so
                // clients never hear of enemies that won't come.
                o.Outcome = Rules.Table.WithoutEnemies(o.Outcome);
            }
        }

        /// <summary>What the present does right here, on this location. Off its moon most of what it can do isn't possible.</summary>
        internal static Outcome ForLocation(Outcome outcome) {
            return HostSide.OnActiveMoon() ? outcome : WithoutMoon(outcome);
        }

        internal static void Begin(Opening o) {
            // Without plans the delay is 0.8. With plans it is at least 0.8 and otherwise
            // WarningSeconds, so 0.5 becomes 0.8 and 5 stays 5.
            float warning = RevealSeconds;
            if (o.Plans != null && o.Plans.Count > 0) {
                // Long enough to pull a weapon and actually take the other way.
                warning = Mathf.Max(RevealSeconds, Options.WarningSeconds);
                foreach (Enemies.Plan plan in o.Plans) {
                    // One warning goes out for each planned enemy spot.
                    OutcomeNet.BroadcastWarning(o.LookSeed, o.Position, plan.At, warning);
                }
            }
            _pending.Add(new Pending {
                O = o,
                Enemies = o.Plans,
                At = Time.realtimeSinceStartup + warning,
                Level = StartOfRound.Instance.currentLevel
            });
        }

        internal static void Tick() {
            StartOfRound sor = StartOfRound.Instance;
            // Without a round, all queued openings and the darkness timer are dropped.
            if (sor == null) {
                Reset();
                return;
            }

            // Walks backwards so RemoveAt doesn't skip entries. Each entry is removed before
            // Reveal, so one that throws is not retried every tick.
            for (int i = _pending.Count - 1; i >= 0; i--) {
                Pending p = _pending[i];
                if (Time.realtimeSinceStartup < p.At) continue;
                _pending.RemoveAt(i);
                try {
                    Reveal(p);
                } catch (Exception e) {
                    Plugin.Log.LogError($"{p.O.Outcome} failed: {e}");
                }
            }

            if (_lightsBackAt > 0f) {
                // Leaving the moon cancels the timer without switching power back on.
                if (!HostSide.OnActiveMoon() || _darkLevel != sor.currentLevel) {
                    _lightsBackAt = -1f; // got off that moon, so lights out there isn't a fault
                    return;
                }
                if (Time.realtimeSinceStartup > _lightsBackAt) LightsBack();
            }
        }

        private static void Reveal(Pending p) {
            Opening o = p.O;
            StartOfRound sor = StartOfRound.Instance;

            if (!o.OnShip) {
                // An opening off the ship is discarded silently, with no reveal or loot, once the
                // level has changed or the ship phase has begun.
                if (p.Level != sor.currentLevel || sor.inShipPhase) return;
            }
            // Where the player has brought the ship to since.
            if (o.OnShip) o.Position = sor.elevatorTransform.TransformPoint(o.ShipLocal);

            // A changed level can only reach this line for ship openings. It always strips the
            // outcome through WithoutMoon.
            Outcome outcome = p.Level == sor.currentLevel ? ForLocation(o.Outcome) : WithoutMoon(o.Outcome);
            o.Outcome = outcome;

            OutcomeNet.BroadcastReveal(o);
            Loot.Drop(o, outcome);

            // Enemies spawn only if plans exist and the outcome, after the re-check, still spawns
            // enemies.
            bool spawns = p.Enemies != null && Rules.Table.SpawnsEnemies(outcome);
            if (spawns) {
                foreach (Enemies.Plan plan in p.Enemies) {
                    // By the time this fires the opener may be standing where it's about to appear.
                    if (Enemies.Crowded(plan.At)) {
                        Plugin.Verbose($"{plan.Type.enemyName} stays away: someone is standing there.");
                        continue;
                    }
                    Enemies.Spawn(plan, o.Position);
                }
            }

            // The index is -1 when the opener is missing, dead or not controlled, and then the
            // opener's buffs are skipped.
            int opener = o.Opener != null && o.Opener.isPlayerControlled && !o.Opener.isPlayerDead ? Net.IndexOf(o.Opener) : -1;
            switch (outcome) {
                case Outcome.B1:
                    // The three opener buffs last 0, 60 and 90 seconds.
                    if (opener >= 0) OutcomeNet.BroadcastBuff(Outcome.B1, opener, 0f);
                    break;
                case Outcome.B2:
                    if (opener >= 0) OutcomeNet.BroadcastBuff(Outcome.B2, opener, 60f);
                    break;
                case Outcome.B3:
                    // Only for whoever opened it.
                    if (opener >= 0) OutcomeNet.BroadcastBuff(Outcome.B3, opener, 90f);
                    break;
                case Outcome.B4:
                    // Every living, controlled player within GroupRange of the present gets the
                    // buff.
                    foreach (PlayerControllerB q in StartOfRound.Instance.allPlayerScripts) {
                        if (q == null || !q.isPlayerControlled || q.isPlayerDead) continue;
                        if (Vector3.Distance(q.transform.position, o.Position) > GroupRange) continue;
                        OutcomeNet.BroadcastBuff(Outcome.B4, Net.IndexOf(q), DarkSeconds);
                    }
                    break;
                case Outcome.W1:
                    // Before landing or during the ship phase, a zero count and value are
                    // broadcast.
                    if (sor.inShipPhase || !sor.shipHasLanded) {
                        // On the ship there is nothing to pull in.
                        OutcomeNet.BroadcastList(0, 0);
                        break;
                    }
                    // Active scrap with value above zero that is neither in the ship room nor in
                    // the elevator.
                    List<GrabbableObject> outside = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                        .Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.deactivated
                                    && !g.isInShipRoom && !g.isInElevator && g.scrapValue > 0)
                        .ToList();
                    OutcomeNet.BroadcastList(outside.Count, outside.Sum(g => g.scrapValue));
                    break;
                case Outcome.H4:
                    OutcomeNet.BroadcastHazard(Outcome.H4, o.Position, FuseSeconds);
                    break;
                case Outcome.H5:
                    LightsOut(o);
                    break;
                case Outcome.H6:
                    OutcomeNet.BroadcastHazard(Outcome.H6, o.Position, BellSeconds);
                    break;
            }
        }

        // ---- Power ----------------------------------------------------------------

        private static void LightsOut(Opening o) {
            RoundManager rm = RoundManager.Instance;
            BreakerBox box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            // The hazard is broadcast even when the power ends up untouched below.
            OutcomeNet.BroadcastHazard(Outcome.H5, o.Position, DarkSeconds);

            if (_lightsBackAt > 0f) {
                // A second one while it's already dark just buys more darkness.
                _lightsBackAt = Time.realtimeSinceStartup + DarkSeconds;
                return;
            }
            if (rm.powerOffPermanently || (box != null && box.leversSwitchedOff > 0)) {
                // Nothing to blow: already off, or the crew threw the levers (which wins outright).
                return;
            }
            // Only this path records the level, which Tick compares to detect leaving the moon.
            rm.SwitchPower(false);
            _lightsBackAt = Time.realtimeSinceStartup + DarkSeconds;
            _darkLevel = StartOfRound.Instance.currentLevel;
        }

        private static void LightsBack() {
            // Cleared first, so Tick stops calling this even when power stays off.
            _lightsBackAt = -1f;
            RoundManager rm = RoundManager.Instance;
            BreakerBox box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            // Nothing is restored without a RoundManager, after a permanent shutdown, while the
            // crew's levers are down, or when the box already reports power on.
            if (rm == null || rm.powerOffPermanently) return;
            if (box != null) {
                if (box.leversSwitchedOff > 0 || box.isPowerOn) return;
            }
            rm.SwitchPower(true);
        }
    }
}
