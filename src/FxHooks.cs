using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HolidayShared;
using UnityEngine;
using Presents.Rules;

namespace Presents;

// The seam between the opening sequence and its effects. Effects subscribe;
// nothing here knows what handles an event, and a missing or broken
// subscriber costs nothing.
internal static class FxHooks
{
    /// <summary>
    /// Raising an event with no subscribers does nothing.
    /// </summary>
    internal static event Action<PresentItem> IdleStart;
    internal static event Action<PresentItem> IdleStop;
    internal static event Action<PresentItem, ShakeHint> Shake;
    internal static event Action<PresentItem, float> OpeningProgress;
    internal static event Action<PresentItem> OpeningCancelled;
    internal static event Action<OpenedInfo> Opened;
    internal static event Action<RevealInfo> Revealed;
    internal static event Action<WarningInfo> EnemyWarning;
    internal static event Action<BuffInfo> BuffStart;
    internal static event Action<BuffInfo> BuffEnd;
    internal static event Action<HazardInfo> HazardStart;
    internal static event Action<HazardInfo> HazardEnd;

    internal static void RaiseIdle(PresentItem p, bool on)
    {
        if (on) Run(IdleStart, p);
        else Run(IdleStop, p);
    }

    internal static void RaiseShake(PresentItem p, ShakeHint h) => Run(Shake, p, h);

    internal static void RaiseProgress(PresentItem p, float t) => Run(OpeningProgress, p, t);

    internal static void RaiseCancelled(PresentItem p) => Run(OpeningCancelled, p);

    internal static void RaiseOpened(OpenedInfo i) => Run(Opened, i);

    internal static void RaiseRevealed(RevealInfo i) => Run(Revealed, i);

    internal static void RaiseWarning(WarningInfo i) => Run(EnemyWarning, i);

    internal static void RaiseBuff(BuffInfo i, bool on)
    {
        if (on) Run(BuffStart, i);
        else Run(BuffEnd, i);
    }

    internal static void RaiseHazard(HazardInfo i, bool on)
    {
        if (on) Run(HazardStart, i);
        else Run(HazardEnd, i);
    }

    /// <summary>
    /// A throwing subscriber is logged and swallowed. It does stop later subscribers of that same
    /// event for this raise, because a multicast invoke ends at the first exception.
    /// </summary>
    private static void Run<T>(Action<T> e, T arg)
    {
        try { e?.Invoke(arg); }
        catch (Exception x) { Plugin.Log.LogError($"Effect failed: {x}"); }
    }

    private static void Run<T, U>(Action<T, U> e, T a, U b)
    {
        try { e?.Invoke(a, b); }
        catch (Exception x) { Plugin.Log.LogError($"Effect failed: {x}"); }
    }
}

// One present being opened: what it is, what it gives, and who opened it where.
internal sealed class Opening
{
    internal PresentKind Kind;                // the box
    /// <summary>
    /// Two separate seeds, so the colourway never depends on the outcome roll.
    /// </summary>
    internal int Seed, LookSeed;              // outcome, and colourway
    internal Outcome Outcome;                 // what the present gives
    internal Vector3 Position;                // where the present is now

    internal PlayerControllerB Opener;        // who opened it
    internal bool InShip, OnShip;             //   where the opener is, if anywhere
    internal bool Outside;                    //   out on the moon
    internal Vector3 ShipLocal;               //   where the present sits in the ship
    internal List<Enemies.Plan> Plans;        // the hostile spawns planned
}

// What the effects are told. Plain data, filled in by whoever raises the event.
internal struct OpenedInfo
{
    internal PresentItem Item;
    internal PresentKind Kind;
    internal Outcome Outcome;
    internal int LookSeed;
    internal Vector3 Position;
    internal Quaternion Rotation;
    internal PlayerControllerB Opener;
}

internal struct RevealInfo
{
    internal PresentKind Kind;
    internal Outcome Outcome;
    internal int LookSeed;
    internal Vector3 Position;
    internal PlayerControllerB Opener;
}

internal struct WarningInfo
{
    internal int LookSeed;
    internal Vector3 From, Toward;
    internal float Seconds;
}

internal struct BuffInfo
{
    internal Outcome Buff;
    internal PlayerControllerB Player;
    internal float Seconds;
}

internal struct HazardInfo
{
    internal Outcome Hazard;
    internal Vector3 Position;
    internal float Seconds;
}
