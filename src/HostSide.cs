/*
 * Runs on the host to check each client request (shake, start opening, cancel, finish opening),
 * roll the outcome and broadcast it through Net. A present is checked against its holder's state
 * and where the ship is. HostileToday is a daily count of hostile outcomes and feeds the gates
 * given to the rules. Opening takes two steps: OpenStart stamps HostStart, and Open accepts only
 * after most of the hold time has passed on the host's clock. Tick despawns opened presents and
 * cancels openings that no longer qualify.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Presents.Rules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Presents;

/// <summary>Host-only decisions for shaking and opening presents.</summary>
internal static class HostSide
{
    /// <summary>
    /// Hostile outcomes accepted since NewDay. CurrentGates closes the hostile gate once this
    /// reaches MaxHostilePerDay. Forced outcomes are not counted.
    /// </summary>
    internal static int HostileToday;

    /// <summary>
    /// Clears the daily count, outcome state and any pending debug forcing, so none of it carries
    /// into a new lobby.
    /// </summary>
    internal static void NewLobby()
    {
        NewDay();
        OutcomeHost.Reset();
        Debug.ForcedOutcome = null;
        Debug.ForcedEnemy = null;
    }

    internal static void NewDay() => HostileToday = 0;

    // A landed moon: not in orbit, not leaving, not the Company.
    internal static bool OnActiveMoon()
    {
        var sr = StartOfRound.Instance;
        return sr != null && sr.shipHasLanded && !sr.inShipPhase && !sr.shipIsLeaving && !AtCompany();
    }

    static bool AtCompany()
    {
        // A missing level, or one that spawns no enemies or scrap, counts the same as the Company
        // building and blocks opening.
        var level = StartOfRound.Instance.currentLevel;
        return level == null || level.sceneName == "CompanyBuilding" || !level.spawnEnemiesAndScrap;
    }

    /// <summary>Null when opening is allowed right now; otherwise why not.</summary>
    internal static string WhyNotOpen()
    {
        var sr = StartOfRound.Instance;
        if (sr == null) return "Join a crew first.";

        // OpenAnywhere skips every location check once a round exists.
        if (Options.OpenAnywhere || OnActiveMoon()) return null;

        // In orbit or leaving: no opening.
        if (!sr.shipHasLanded || sr.inShipPhase || sr.shipIsLeaving) return "The ribbon won't budge up here.";
        // Getting here means the ship has landed but OnActiveMoon failed, so AtCompany holds.
        return AtCompany() ? "The Company only takes it wrapped." : null;
    }

    /// <summary>
    /// Example: with MaxHostilePerDay 3, the hostile gate stays open for the first three hostile
    /// results and closes until NewDay.
    /// </summary>
    internal static Gates CurrentGates() => new Gates(
        HostileToday < Options.MaxHostilePerDay, Options.EnemiesEnabled, Options.Disabled);

    // ---- Client intents, checked by the host -------------------------------

    static bool Holds(PresentItem p, int player)
    {
        // Every intent and Tick use this check. The player must be alive and controlled, hold the
        // present in hand (not pocketed), and be within 6 units of it. An index of -1 or one out
        // of range gives a null player and fails.
        var pc = Net.Player(player);
        return p != null && !p.Opened && p.IsSpawned && pc != null && pc.isPlayerControlled && !pc.isPlayerDead
               && p.isHeld && !p.isPocketed && p.playerHeldBy == pc
               && Vector3.Distance(p.transform.position, pc.transform.position) < 6f;
    }

    internal static void Shake(PresentItem p, int player)
    {
        // A present is shaken at most once and never during an opening. Shaken is set before the
        // hint is sent, so repeated requests are ignored.
        if (!Holds(p, player) || p.Opener >= 0 || p.Shaken) return;
        p.Shaken = true;

        var gates = CurrentGates();
        var hint = PresentRules.Hint(p.Kind, p.Seed, gates, Options.ShakeAccuracy);
        if (!OnActiveMoon())
        {
            // Off a moon the outcome is remapped for the location; the hint follows the remapped outcome.
            var rolled = Debug.ForcedOutcome ?? PresentRules.Roll(p.Kind, p.Seed, gates);
            var at = OutcomeHost.ForLocation(rolled);
            // The true hint replaces the rolled one when remapping changed the outcome, or when a
            // Growl would point at a remapped outcome that is not hostile.
            if (rolled != at || (hint == ShakeHint.Growl && !Table.IsHostile(at))) hint = Table.TrueHint(at);
        }
        Net.BroadcastHint(p, player, hint);
    }

    internal static void OpenStart(PresentItem p, int player)
    {
        if (!Holds(p, player) || p.Opener >= 0 || WhyNotOpen() != null) return;
        // Stamped on the host's clock, because Open and WriteState measure elapsed hold time from
        // this value.
        p.HostStart = Time.realtimeSinceStartup;
        Net.BroadcastOpening(p, player, true);
    }

    internal static void OpenCancel(PresentItem p, int player)
    {
        // Only the opener may cancel.
        if (p != null && !p.Opened && p.Opener == player) Net.BroadcastOpening(p, player, false);
    }

    internal static void Open(PresentItem p, int player)
    {
        if (p == null || p.Opened || p.Opener != player) return;
        // Allows 10% slack for latency. With HoldSeconds 2, at least 1.8 s must pass after
        // OpenStart. Any failure broadcasts the opening as stopped so clients reset.
        if (!Holds(p, player) || WhyNotOpen() != null || Time.realtimeSinceStartup - p.HostStart < Options.HoldSeconds * 0.9f)
        {
            Net.BroadcastOpening(p, player, false);
            return;
        }
        Accept(p, player);
    }

    internal static void Accept(PresentItem p, int player)
    {
        var pc   = Net.Player(player);
        bool forced  = Debug.ForcedOutcome != null;
        var rolled = Debug.ForcedOutcome ?? PresentRules.Roll(p.Kind, p.Seed, CurrentGates());
        // A forced outcome applies to one opening only.
        Debug.ForcedOutcome = null;

        // Remapping happens before the hostile check, so the daily count follows the outcome that
        // actually occurs.
        var outcome = OutcomeHost.ForLocation(rolled);
        if (!forced && Table.IsHostile(outcome)) HostileToday++;

        // Uses the opener's location flags, falling back to the item's own when no player
        // resolves. During ship phase the present always counts as in the ship.
        bool onShip = StartOfRound.Instance.inShipPhase || (pc != null ? pc.isInHangarShipRoom : p.isInShipRoom);
        var ctx = new Opening
        {
            Kind    = p.Kind,
            Seed    = p.Seed,
            LookSeed = p.LookSeed,
            Outcome = outcome,
            Opener  = pc,
            Position = p.transform.position,
            InShip  = onShip,
            OnShip  = onShip || (pc != null ? pc.isInElevator : p.isInElevator),
            Outside = pc != null ? !pc.isInsideFactory : !p.isInFactory,
        };
        // The position in the elevator's local space, for outcomes that need to stay with the
        // moving ship.
        ctx.ShipLocal = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(ctx.Position);

        OutcomeHost.Prepare(ctx);
        // Starts the one-second delay before Tick may despawn the present.
        p.HostOpenedAt = Time.realtimeSinceStartup;
        Plugin.Verbose($"{p.Kind} opened by player {player}: {ctx.Outcome}{(forced ? " (forced)" : "")}, hostile today {HostileToday}.");
        // Prepare has already filled ctx before the result goes out. Begin runs only after clients
        // and the host have applied the opened state.
        Net.BroadcastResult(p, ctx.Outcome, ctx.Position, p.transform.rotation, player);
        OutcomeHost.Begin(ctx);
    }

    internal static void Tick()
    {
        OutcomeHost.Tick();
        // Delayed despawns of opened presents, and cancelling openings that no longer hold.
        for (int i = PresentItem.All.Count - 1; i >= 0; i--)
        {
            var p = PresentItem.All[i];
            if (p == null) { PresentItem.All.RemoveAt(i); continue; }

            if (p.Opened)
            {
                // An opened present despawns once more than a second has passed, unless a player
                // or an enemy still holds it.
                if (Time.realtimeSinceStartup - p.HostOpenedAt > 1.0f && p.IsSpawned
                    && (!p.isHeld || p.playerHeldBy == null) && !p.isHeldByEnemy)
                    p.NetworkObject.Despawn();
                continue;
            }

            // Cancels an opening when the opener stops holding the present or the location no
            // longer allows opening.
            if (p.Opener >= 0 && (!Holds(p, p.Opener) || WhyNotOpen() != null))
                Net.BroadcastOpening(p, p.Opener, false);
        }
    }
}
