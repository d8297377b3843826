using System.Collections.Generic;
using Presents.Rules;

namespace Presents;

internal static class Options
{
    /// <summary>
    /// This machine's own setting. PresentsOnly picks the host's value on a client once that value
    /// is known.
    /// </summary>
    internal static bool ConfigPresentsOnly;

    // Host settings the client last received over the wire (Net.MConfig). Before receipt a
    // client has nothing of the host's, so own copies fall back.
    static bool _hostOpenAnywhere, _hostPresentsOnly;
    internal static bool HostKnown;

    // Hold/warning are server state: an opener's hold window is governed by the host,
    // so the host's settings win on every peer.
    internal static float Hold => Net.IsHost ? HoldSeconds : _hostHold;
    internal static float Warning => Net.IsHost ? WarningSeconds : _hostWarning;
    /// <summary>
    /// Used by a client until the host's config arrives. They match the defaults of HoldSeconds and
    /// WarningSeconds.
    /// </summary>
    static float _hostHold = 2f, _hostWarning = 4f;

    /// <summary>
    /// The host, and anyone offline, uses its own setting. A client uses its own until the host's
    /// config arrives.
    /// </summary>
    internal static bool OpenAnywhere => Net.Online && !Net.IsHost && HostKnown
        ? _hostOpenAnywhere : ConfigOpenAnywhere;

    internal static bool PresentsOnly => Net.Online && !Net.IsHost && HostKnown
        ? _hostPresentsOnly : ConfigPresentsOnly;

    /// <summary>Host UI changed a setting: push it where clients can read it.</summary>
    internal static void Changed() => Net.BroadcastConfig();

    internal static void FromHost(float hold, float warning, bool openAnywhere, bool presentsOnly)
    {
        _hostHold = hold;
        _hostWarning = warning;
        _hostOpenAnywhere = openAnywhere;
        _hostPresentsOnly = presentsOnly;
        // Setting this stops the client's repeated greetings.
        HostKnown = true;
    }

    internal static bool   YearRound = false;
    internal static double AmountMultiplier = 1.0;
    internal static int[] Weights = Table.DefaultWeights();
    internal static int MaxPerDay = 3;
    internal static bool ConfigOpenAnywhere = true;
    internal static float HoldSeconds = 2.0f;
    internal static double ShakeAccuracy = 0.75;
    internal static double ValueMultiplier = 1.0;
    internal static readonly HashSet<Outcome> Disabled = new();
    internal static bool EnemiesEnabled = true;
    internal static string Blocklist = "";
    internal static string ExtraTypes = "";
    /// <summary>
    /// At 0, the hostile gate is closed from the start of every day.
    /// </summary>
    internal static int   MaxHostilePerDay = 3;
    internal static float WarningSeconds   = 4f;
    internal static bool  ReducedFlash     = false;
    internal static bool  IdleEffects      = true;
    internal static float Volume           = 1f;
    internal static bool Verbose = false;
}
