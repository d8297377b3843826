/*
 * Builds the Presents tab of the mod menu, with debug actions, host settings and settings for just
 * this player, each tied to a Debug method or a Settings ConfigEntry. Switch and Pick wrap
 * MenuApi.Toggle and MenuApi.Choice: picking an entry writes the ConfigEntry and returns a short
 * status line made from the label. The enemy rows use Known to show the names players know and to
 * pass asset names to the blocklist. Register is the entry point that builds the whole tab in a
 * single pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HolidayShared;
using Presents.Rules;
using ModMenu;

namespace Presents;

// The Presents tab.
internal static class MenuHooks
{
    const string Tab = "Presents";

    /// <summary>
    /// NoInlining keeps this body out of its caller, so its MenuApi references are resolved only
    /// when it runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        HolidayMenu.Register(Tab, Plugin.Xmas);
        var kinds = (PresentKind[])System.Enum.GetValues(typeof(PresentKind));
        // The names come from kinds in the same order, so choice i spawns kinds[i].
        MenuApi.Choice(Tab, "Spawn present", kinds.Select(Catalog.Name).ToArray(), i => Debug.SpawnPresent(kinds[i]),
            true, true, Debug.Unavailable, null);
        // Distinct: the value-band aliases (Loot, Coal) list S1 and P2 a second time.
        var outcomes = ((Outcome[])System.Enum.GetValues(typeof(Outcome))).Distinct().ToArray();
        // Index 0 is "off" and clears the forced outcome. Index i maps to outcomes[i - 1], and
        // each label joins the outcome with its lowercased description.
        MenuApi.Choice(Tab, "Force next outcome", new[] { "off" }.Concat(outcomes.Select(o => o + " " + Lower(Settings.What(o)))).ToArray(),
            i => Debug.ForceOutcome(i == 0 ? (Outcome?)null : outcomes[i - 1]),
            true, true, Debug.Unavailable, "one opening; ignores the daily cap");
        var enemies = Debug.EnemyNames();
        // The same offset is used: index 0 turns the forced enemy off, and i selects enemies[i -
        // 1].
        MenuApi.Choice(Tab, "Force enemy", new[] { "off" }.Concat(enemies.Select(Sided)).ToArray(),
            i => Debug.ForceEnemy(i == 0 ? null : enemies[i - 1]), true, true, Debug.Unavailable, "stays until off; counts only on its own side");
        MenuApi.Button(Tab, "Open the held present now", Debug.OpenHeld, true, true, Debug.Unavailable, null);
        MenuApi.Button(Tab, "Fill this moon", Debug.FillMoon, true, true, Debug.UnavailableOffMoon, "3 presents at scrap spots");
        MenuApi.Button(Tab, "Reset today's hostile count", Debug.ResetHostile, true, true, Debug.Unavailable, null);
        MenuApi.Button(Tab, "Turn ship presents into vanilla Gifts", Debug.ShipPresentsToGifts,
            true, false, Debug.Unavailable, "do this before removing the mod");
        HostToggle("Year-round presents", Settings.YearRound);
        HostToggle("Presents only", Settings.PresentsOnly, "replace moon scrap from the next landing", () => Options.PresentsOnly);
        HostToggle("Open anywhere", Settings.OpenAnywhere, "off: landed moons only", () => Options.OpenAnywhere);
        HostToggle("Enemies from presents", Settings.EnemiesEnabled, "off: the scrap only");
        // Values and names pair by index, so 0 is shown as "off".
        Pick("Amount", Settings.Amount, new float[] { 0, 0.5f, 1, 2 }, new[] { "off", "half", "normal", "double" }, note: "from the next landing", host: true);
        Pick("Most per day", Settings.MaxPerDay, new[] { 1, 2, 3, 4, 6, 10 }, v => v.ToString(), note: "from the next landing", host: true);
        Pick("Value multiplier", Settings.ValueMultiplier, new float[] { 0.5f, 1, 1.5f, 2 }, new[] { "half", "normal", "1.5x", "double" });
        foreach (var kind in kinds)
        {
            // With a normal weight of 5 the choices are 0, 3, 5, 10 and 20, shown as "never", "3",
            // "5 (normal)", "10" and "20". (normal + 1) / 2 rounds half up.
            int normal = Table.DefaultWeights()[(int)kind];
            Pick(Catalog.Name(kind) + " weight", Settings.Weights[(int)kind], new[] { 0, (normal + 1) / 2, normal, normal * 2, normal * 4 },
                v => v == 0 ? "never" : v == normal ? v + " (normal)" : v.ToString(), "share of finds");
        }
        // An outcome gets a toggle only if Settings.Enabled has an entry for it.
        foreach (var outcome in outcomes)
            if (Settings.Enabled.TryGetValue(outcome, out var entry))
                HostToggle(outcome + " " + Lower(Settings.What(outcome)), entry,
                    note: outcome == Outcome.S3 ? "Parcel and Crew Crate only" : "off: scrap instead");

        Pick("Hold time", Settings.HoldSeconds, new float[] { 1f, 1.5f, 2, 3 }, v => Num(v) + " s");
        Pick("Shake accuracy", Settings.ShakeAccuracy, new float[] { 0f, 0.5f, 0.75f, 0.9f, 1f }, v => Num(v * 100) + "%");
        Pick("Warning time", Settings.WarningSeconds, new float[] { 2f, 3f, 4f, 6f }, v => Num(v) + " s");
        Pick("Most hostile per day", Settings.MaxHostile, new[] { 0, 1, 2, 3, 5, 10 }, v => v.ToString());
        // A toggle beside each name. The config boxes underneath hold the same list
        // and include modded enemies.
        foreach (var name in enemies)
        {
            string label = Label(name);
            // If the name is missing, pair is the default, its asset is null, and the enemy name
            // stands in for the asset name.
            _ = Known.TryGetValue(name, out var pair);
            string asset = pair.asset ?? name;
            // The row reads as allowed when neither name is blocked. Switching it blocks or
            // unblocks under both names.
            MenuApi.Toggle(Tab, "Allow " + Sided(name),
                () => !Settings.Blocked(name, asset),
                v => { Settings.SetBlocked(name, asset, !v); return label + (v ? " may come out of presents" : " never comes out of presents"); },
                true, false, null, null);
        }
        MenuApi.Button(Tab, "Reload enemy lists", () =>
        {
            // Reloads the lists, then reports how many names each one holds.
            Settings.Reload();
            return $"{Settings.Names(Settings.Blocklist.Value).Length} blocked, {Settings.Names(Settings.ExtraTypes.Value).Length} extra";
        }, true, false, null, "after editing Blocklist or ExtraTypes in the config file");
        OwnToggle("Reduced flash", Settings.ReducedFlash);
        OwnToggle("Idle effects", Settings.IdleEffects);
        Pick("Volume", Settings.Volume, new float[] { 0, 0.25f, 0.5f, 0.75f, 1f }, v => Num(v * 100) + "%", note: "just you", host: false);
        OwnToggle("Verbose log", Settings.Verbose);
        // Any exception from the extra settings is swallowed, so the rows built above stay
        // registered.
        try { AllSettings(); } catch (Exception) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void AllSettings() => MenuApi.Tuning(() =>
    {
        MenuApi.Setting(Tab, Settings.Blocklist, "Enemy blocklist", true, "comma separated; the Allow rows edit it too", null);
        MenuApi.Setting(Tab, Settings.ExtraTypes, "Extra Krampus enemies", true, "comma separated, modded ones too", null);
    });

    static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lowercases the first letter, "Coal" becoming "coal", except for text starting with "Luke's"
    /// or "Santa".
    /// </summary>
    static string Lower(string s) => s.StartsWith("Luke's") || s.StartsWith("Santa") ? s : char.ToLowerInvariant(s[0]) + s[1..];

    // The menu shows the name players know.
    static readonly Dictionary<string, (string menu, string asset)> Known = new()
    {
        ["Blob"] = ("Blob", "Blob"), ["Butler"] = ("Butler", "Butler"),
        ["Centipede"] = ("Snare Flea", "Centipede"), ["Crawler"] = ("Thumper", "Crawler"),
        ["Flowerman"] = ("Bracken", "Flowerman"), ["Hoarding bug"] = ("Hoarding Bug", "HoarderBug"),
        ["Jester"] = ("Jester", "Jester"), ["Masked"] = ("Masked", "MaskedPlayerEnemy"),
        ["Nutcracker"] = ("Nutcracker", "Nutcracker"), ["Puffer"] = ("Spore Lizard", "Puffer"),
        ["Bunker Spider"] = ("Bunker Spider", "SandSpider"), ["Spring"] = ("Coil-Head", "SpringMan"),
        ["MouthDog"] = ("Eyeless Dog", "MouthDog"), ["Baboon hawk"] = ("Baboon Hawk", "BaboonHawk"),
        ["ForestGiant"] = ("Forest Giant", "ForestGiant"), ["Feiopar"] = ("Feiopar", "Puma"),
    };
    /// <summary>
    /// Holds the same names as the outside pool in Enemies, so the side shown in a label matches
    /// the pool the enemy comes from.
    /// </summary>
    static readonly HashSet<string> Outdoors = new()
    { "MouthDog", "Baboon hawk", "ForestGiant", "Feiopar" };

    static string Label(string enemy) => Known.TryGetValue(enemy, out var pair) ? pair.menu : enemy;
    // Inside and outside are pools of their own, so say which one.
    static string Sided(string enemy) => Label(enemy) + (Outdoors.Contains(enemy) ? " (outdoors)" : " (indoors)");

    // on/off. Hosting switches only matter to the host.
    static void HostToggle(string label, ConfigEntry<bool> entry, string note = null, Func<bool> read = null) =>
        Switch(label, entry, true, note, read);

    static void OwnToggle(string label, ConfigEntry<bool> entry) => Switch(label, entry, false, "just you");

    /// <summary>
    /// By default the toggle shows entry.Value. A read function can show another source instead,
    /// such as the live Options value. It returns, for example, "Open anywhere: on".
    /// </summary>
    static void Switch(string label, ConfigEntry<bool> entry, bool host, string note, Func<bool> read = null) =>
        MenuApi.Toggle(Tab, label, read ?? (() => entry.Value), v => { entry.Value = v; return label + (v ? ": on" : ": off"); },
            host, false, null, note);

    /// <summary>
    /// The values and names arrays are read by the same index, so they must be the same length and
    /// order.
    /// </summary>
    static void Pick<T>(string label, ConfigEntry<T> entry, T[] values, string[] names, string note = null, bool host = true) =>
        MenuApi.Choice(Tab, label, names, i => { entry.Value = values[i]; return label + ": " + names[i]; }, host, false, null, note);
    /// <summary>
    /// Builds each shown name by passing the value to the formatter, so 0.5 with Num(v * 100) + "%"
    /// shows as "50%".
    /// </summary>
    static void Pick<T>(string label, ConfigEntry<T> entry, T[] values, Func<T, string> name, string note = null, bool host = true) =>
        Pick(label, entry, values, values.Select(name).ToArray(), note, host);
}
