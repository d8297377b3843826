using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Presents.Rules;

namespace Presents;

// The config file behind Options. Play reads only Options; the menu and the file
// write these entries, and every change is copied into Options as it happens.
internal static class Settings
{
    const string Host = "Host", Enemy = "Enemies", Player = "Player", Outcomes = "Outcomes";

    static ConfigFile _config;

    internal static ConfigEntry<bool> YearRound, PresentsOnly, OpenAnywhere, EnemiesEnabled;
    internal static ConfigEntry<bool> ReducedFlash, IdleEffects, Verbose;
    // Floats and ints, because the menu's Pick infers T from its float[] and int[] lists.
    internal static ConfigEntry<float> Amount, ValueMultiplier, ShakeAccuracy, HoldSeconds, WarningSeconds, Volume;
    internal static ConfigEntry<int> MaxPerDay, MaxHostile;
    internal static ConfigEntry<string> Blocklist, ExtraTypes;
    /// <summary>
    /// Indexed by (int)kind, each in its kind's own section.
    /// </summary>
    internal static ConfigEntry<int>[] Weights;
    /// <summary>
    /// A switch for every outcome but S1: S1 is the plain scrap a switched-off outcome gives instead.
    /// </summary>
    internal static readonly Dictionary<Outcome, ConfigEntry<bool>> Enabled = new();

    internal static void Init(ConfigFile config)
    {
        _config = config;
        // Hold, warning, open-anywhere and presents-only are read by clients, so a change is sent.
        YearRound = Bind(Host, "YearRound", false, "Presents on moons all year, not only in the Christmas season.", v => Options.YearRound = v);
        PresentsOnly = Bind(Host, "PresentsOnly", false, "Every piece of moon scrap is a present.", v => Options.ConfigPresentsOnly = v, true);
        OpenAnywhere = Bind(Host, "OpenAnywhere", true, "Presents open anywhere; off: on landed moons only.", v => Options.ConfigOpenAnywhere = v, true);
        Amount = Bind(Host, "Amount", 1f, "How many presents a moon gets: 0 none, 1 normal, 2 double.", v => Options.AmountMultiplier = v);
        MaxPerDay = Bind(Host, "MaxPerDay", 3, "The most presents placed on one moon in a day.", v => Options.MaxPerDay = v);
        ValueMultiplier = Bind(Host, "ValueMultiplier", 1f, "Scales the value of presents and what comes out of them.", v => Options.ValueMultiplier = v);
        HoldSeconds = Bind(Host, "HoldSeconds", 2f, "Seconds to hold the use button to open a present.", v => Options.HoldSeconds = v, true);
        WarningSeconds = Bind(Host, "WarningSeconds", 4f, "Seconds of warning before a hostile outcome happens.", v => Options.WarningSeconds = v, true);
        ShakeAccuracy = Bind(Host, "ShakeAccuracy", 0.75f, "Chance that shaking a present gives the true hint (0 to 1).", v => Options.ShakeAccuracy = v);

        EnemiesEnabled = Bind(Enemy, "EnemiesEnabled", true, "Enemies come out of presents; off: the scrap only.", v => Options.EnemiesEnabled = v);
        MaxHostile = Bind(Enemy, "MaxHostile", 3, "The most hostile outcomes in a day; 0 for none.", v => Options.MaxHostilePerDay = v);
        Blocklist = Bind(Enemy, "Blocklist", "", "Enemies that never come out of presents, comma separated (names or asset names).", v => Options.Blocklist = v);
        ExtraTypes = Bind(Enemy, "ExtraTypes", "", "More enemies, modded ones too, that may come out of a Krampus present, comma separated.", v => Options.ExtraTypes = v);

        ReducedFlash = Bind(Player, "ReducedFlash", false, "Softer flashes and lights. Just you.", v => Options.ReducedFlash = v);
        IdleEffects = Bind(Player, "IdleEffects", true, "Presents move and glow on their own while they wait. Just you.", v => Options.IdleEffects = v);
        Volume = Bind(Player, "Volume", 1f, "Volume of the presents' sounds (0 to 1). Just you.", v => Options.Volume = v);
        Verbose = Bind(Player, "Verbose", false, "Log more about what the presents do.", v => Options.Verbose = v);

        var kinds = (PresentKind[])Enum.GetValues(typeof(PresentKind));
        int[] normal = Table.DefaultWeights();
        Weights = new ConfigEntry<int>[kinds.Length];
        foreach (var kind in kinds)
            Weights[(int)kind] = Bind(Catalog.Of(kind).Key, "Weight", normal[(int)kind],
                "Share of presents that are " + Catalog.Name(kind) + "; 0 for never.", v => Options.Weights[(int)kind] = v);

        Enabled.Clear();
        // Coal and Loot name P2 and S1 again, so Distinct keeps one switch each.
        foreach (var outcome in ((Outcome[])Enum.GetValues(typeof(Outcome))).Distinct().Where(o => o != Outcome.S1))
            Enabled[outcome] = Bind(Outcomes, Code(outcome), true, What(outcome) + ". Off: scrap instead.",
                v => { if (v) Options.Disabled.Remove(outcome); else Options.Disabled.Add(outcome); });
    }

    /// <summary>
    /// Binds, copies the value into Options now and on every change. send pushes a change to the
    /// clients, for the host settings they read.
    /// </summary>
    static ConfigEntry<T> Bind<T>(string section, string key, T value, string description, Action<T> apply, bool send = false)
    {
        var entry = _config.Bind(section, key, value, description);
        apply(entry.Value);
        entry.SettingChanged += (s, e) =>
        {
            apply(entry.Value);
            if (send) Options.Changed();
        };
        return entry;
    }

    // The outcome's own two-letter name, never its alias, so the config key is stable.
    static string Code(Outcome o) =>
        Enum.GetNames(typeof(Outcome)).First(n => n.Length == 2 && (Outcome)Enum.Parse(typeof(Outcome), n) == o);

    // Reads the file again; each changed entry reaches Options through its SettingChanged.
    internal static void Reload() => _config.Reload();

    // Read as Enemies reads the lists, so the menu counts what play uses.
    internal static string[] Names(string list) => Enemies.Split(list);

    // Either name counts, ignoring case, as Enemies matches enemyName and the asset name.
    internal static bool Blocked(string name, string asset) =>
        Names(Blocklist.Value).Any(b => Enemies.Same(b, name) || Enemies.Same(b, asset));

    internal static void SetBlocked(string name, string asset, bool blocked)
    {
        var list = Names(Blocklist.Value).ToList();
        if (blocked && !Blocked(name, asset))
            list.Add(name);
        else if (!blocked)
            // Both names go, or an entry under the asset name would keep it blocked.
            list.RemoveAll(b => Enemies.Same(b, name) || Enemies.Same(b, asset));
        Blocklist.Value = string.Join(", ", list);
    }

    /// <summary>
    /// What an outcome does, for the menu and the config. MenuHooks.Lower lowers the first
    /// letter unless it starts "Santa", so Santa's list keeps its capital.
    /// </summary>
    internal static string What(Outcome o)
    {
        switch (o)
        {
            case Outcome.S1: return "One piece of scrap";
            case Outcome.S2: return "One better piece of scrap";
            case Outcome.S3: return "One big piece of scrap";
            case Outcome.S4: return "A pile of scrap";
            case Outcome.H1: return "One small enemy";
            case Outcome.H2: return "An enemy and a piece of scrap";
            case Outcome.H3: return "Two enemies and a pile of scrap";
            case Outcome.H4: return "A fuse, then an explosion";
            case Outcome.H5: return "A blackout";
            case Outcome.H6: return "Bells that keep ringing";
            case Outcome.J1: return "The moon's best scrap";
            case Outcome.I1: return "A basic tool";
            case Outcome.I2: return "A good tool";
            case Outcome.I3: return "A bat or ammo";
            case Outcome.I4: return "A tool for each player";
            case Outcome.P1: return "A popper";
            case Outcome.P2: return "A lump of coal";
            case Outcome.P3: return "A snowball";
            case Outcome.P4: return "Socks";
            case Outcome.B1: return "Cocoa that heals";
            case Outcome.B2: return "A sugar rush";
            case Outcome.B3: return "A warm glow";
            case Outcome.B4: return "A carol that heals everyone near";
            case Outcome.W1: return "Santa's list of the scrap left";
            // An outcome added later still reads as something.
            default: return "Outcome " + o;
        }
    }
}
