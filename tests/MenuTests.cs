/*
 * Uses the Presents tab of the mod menu, the plugin's config file and the Christmas season as a
 * player would, finding MenuApi rows by tab and label and checking each row's reply, the line it
 * writes to the config file and what Options then reports. The tests share the "game" fixture and
 * its port, and most end in GameFixture.Reset so later tests start from defaults. Two start the
 * example program as a separate host or client process and drive it with text commands, waiting on
 * its output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HolidayShared;
using ModMenu;
using Presents;
using Presents.Rules;
using StandIn;
using Xunit;

namespace Tests;

// Issue 9: the menu tab, the config file and the Christmas season, as a person uses them.
[Collection("game")]
public class MenuTests
{
    readonly GameFixture _game;
    public MenuTests(GameFixture game) => _game = game;

    // Uses the row with that label as a person does (a choice by name before index).
    static string Use(string label, string value = null)
    {
        // FindIndex gives -1 for a missing label, which fails with the label named; the index is
        // what MenuApi.Use takes.
        int i = MenuApi.Rows.FindIndex(r => r.Tab == "Presents" && r.Label == label);
        Assert.True(i >= 0, "no row " + label);
        return MenuApi.Use(i, value);
    }

    // The value of section.key in the plugin's config file as written now.
    static string Line(string section, string key)
    {
        // Finds the section header, then lazily skips characters other than '[' so the match
        // cannot run into the next section, then a line that begins with the key. Multiline lets ^
        // and $ match at each line, so for "[Host]\nYearRound = true" the group is "true"; Trim
        // drops a trailing \r from CRLF files, and no match gives null.
        var m = Regex.Match(File.ReadAllText(Settings.YearRound.ConfigFile.ConfigFilePath),
            @"^\[" + Regex.Escape(section) + @"\][^\[]*?^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    // Leaves the lobby, runs what a person would do then, and hosts again on the shared port.
    void OutOfLobby(Action then)
    {
        // Quits and lets half a second pass before the action; re-hosting in finally keeps a lobby
        // on the fixture's port for later tests even if the action fails.
        Game.Quit();
        Engine.Run(0.5f);
        try { then(); }
        finally { Assert.True(Game.Host(_game.Port)); Engine.Run(0.5f); }
    }

    [Fact]
    public void Test_rows_spawn_force_open_fill_and_reset()
    {
        GameFixture.Land();
        var before = PresentItem.All.ToList();
        // Spawn takes the kind by its shown name; one Step later exactly one new present exists.
        Assert.Equal("Krampus Box spawned", Use("Spawn present", "Krampus Box"));
        Engine.Step();
        var p = PresentItem.All.Except(before).Single();
        Assert.Equal(PresentKind.KrampusBox, p.Kind);

        // The row values carry extra words, such as "P4 socks" or "Jester (indoors)", but the
        // replies and Debug.ForcedEnemy hold just the code or the asset name.
        Assert.Equal("the next present opened gives P4", Use("Force next outcome", "P4 socks"));
        Assert.Equal("hostile presents spawn Jester", Use("Force enemy", "Jester (indoors)"));
        Assert.Equal("Jester", Debug.ForcedEnemy);

        Outcome? opened = null;
        Action<OpenedInfo> seen = i => opened = i.Outcome;
        FxHooks.Opened += seen;
        try
        {
            Game.Grab(p.NetworkObjectId);
            Assert.Equal("opened", Use("Open the held present now"));
            Engine.Run(1f);
        }
        finally { FxHooks.Opened -= seen; }
        Assert.True(p.Opened);
        Assert.Equal(Outcome.P4, opened);
        // The forced outcome is used up by the opening.
        Assert.Null(Debug.ForcedOutcome);

        before = PresentItem.All.ToList();
        Assert.Equal("3 presents placed", Use("Fill this moon"));
        Engine.Step();
        Assert.Equal(3, PresentItem.All.Except(before).Count());

        HostSide.HostileToday = 2;
        Assert.Equal("hostile count back to 0", Use("Reset today's hostile count"));
        Assert.Equal(0, HostSide.HostileToday);
        GameFixture.Reset();
    }

    [Fact]
    public void Setting_rows_change_the_config_file_and_what_play_reads()
    {
        GameFixture.Reset();
        // Uses the row, then requires both the config file line and the Options value that play
        // reads to have changed.
        void Row(string label, string value, string section, string key, string written, Func<bool> inPlay)
        {
            Use(label, value);
            Assert.Equal(written, Line(section, key));
            Assert.True(inPlay(), label);
        }
        Row("Year-round presents", "on", "Host", "YearRound", "true", () => Options.YearRound);
        Row("Presents only", "on", "Host", "PresentsOnly", "true", () => Options.PresentsOnly);
        Row("Open anywhere", "off", "Host", "OpenAnywhere", "false", () => !Options.OpenAnywhere);
        Row("Enemies from presents", "off", "Enemies", "EnemiesEnabled", "false", () => !Options.EnemiesEnabled);
        Row("Most per day", "10", "Host", "MaxPerDay", "10", () => Options.MaxPerDay == 10);
        Row("Value multiplier", "1.5x", "Host", "ValueMultiplier", "1.5", () => Options.ValueMultiplier == 1.5);
        // Compared as floats, so a stored 0.9 that is not exact in binary still matches 0.9f.
        Row("Shake accuracy", "90%", "Host", "ShakeAccuracy", "0.9", () => (float)Options.ShakeAccuracy == 0.9f);
        Row("Warning time", "6 s", "Host", "WarningSeconds", "6", () => Options.WarningSeconds == 6);
        Row("Most hostile per day", "0", "Enemies", "MaxHostile", "0", () => Options.MaxHostilePerDay == 0);
        Row("Reduced flash", "on", "Player", "ReducedFlash", "true", () => Options.ReducedFlash);
        Row("Idle effects", "off", "Player", "IdleEffects", "false", () => !Options.IdleEffects);
        Row("Volume", "25%", "Player", "Volume", "0.25", () => Options.Volume == 0.25f);
        Row("Verbose log", "on", "Player", "Verbose", "true", () => Options.Verbose);
        Row("Enemy blocklist", "Jester, Blob", "Enemies", "Blocklist", "Jester, Blob", () => Options.Blocklist == "Jester, Blob");
        Row("Extra Krampus enemies", "Flowerman", "Enemies", "ExtraTypes", "Flowerman", () => Options.ExtraTypes == "Flowerman");
        // Quadruple: "4" is a name where normal is 1, and the fifth entry where it is 5.
        foreach (PresentKind k in Enum.GetValues(typeof(PresentKind)))
        {
            // The expected weight is four times each kind's default, so a default of 3 would be
            // written as 12.
            int four = Table.DefaultWeights()[(int)k] * 4;
            Row(Catalog.Name(k) + " weight", "4", Catalog.Of(k).Key, "Weight", four.ToString(), () => Options.Weights[(int)k] == four);
        }
        foreach (var o in Settings.Enabled.Keys)
        {
            // Each outcome's toggle is found by a label starting with the outcome name and a
            // space; turning it off writes false under Outcomes and adds it to Options.Disabled.
            string label = MenuApi.Rows.Single(r => r.Kind == RowKind.Toggle && r.Label.StartsWith(o + " ")).Label;
            Row(label, "off", "Outcomes", o.ToString(), "false", () => Options.Disabled.Contains(o));
        }

        // In play: the hold time opens a present sooner, and amount off places none on landing.
        Row("Hold time", "1 s", "Host", "HoldSeconds", "1", () => Options.HoldSeconds == 1);
        // All outcomes are switched back on through the settings directly, so the opening below
        // may roll any of them.
        Settings.Enabled.Values.ToList().ForEach(e => e.Value = true);
        Row("Open anywhere", "on", "Host", "OpenAnywhere", "true", () => Options.OpenAnywhere);
        var p = GameFixture.Hold(PresentKind.Parcel);
        // Holding for 1.1 s, just past the new 1 s hold time, must open the present.
        Game.Use(1.1f);
        Engine.Run(0.5f);
        Assert.True(p.Opened);
        // With amount off and presents-only off, landing plans nothing and reports 0 of 0.
        Row("Amount", "off", "Host", "Amount", "0", () => Options.AmountMultiplier == 0);
        Row("Presents only", "off", "Host", "PresentsOnly", "false", () => !Options.PresentsOnly);
        var said = _game.Listen();
        Game.Land(0);
        Engine.Run(0.1f);
        Assert.Contains("0 of 0 presents placed", said());
        GameFixture.Reset();
    }

    [Fact]
    public void Allow_rows_edit_the_blocklist_under_either_name()
    {
        GameFixture.Reset();
        // Switching an enemy off writes its asset name, MouthDog, to the blocklist rather than the
        // shown name; switching it on empties the list again.
        Assert.Equal("Eyeless Dog never comes out of presents", Use("Allow Eyeless Dog (outdoors)", "off"));
        Assert.Equal("MouthDog", Line("Enemies", "Blocklist"));
        Assert.Equal("MouthDog", Options.Blocklist);
        Assert.Equal("Eyeless Dog may come out of presents", Use("Allow Eyeless Dog (outdoors)", "on"));
        Assert.Equal("", Options.Blocklist);
        // An entry under the asset name, in another case, shows the row off, and allowing removes it.
        Use("Enemy blocklist", "springman");
        Assert.False(MenuApi.Rows.Single(r => r.Label == "Allow Coil-Head (indoors)").Get());
        Use("Allow Coil-Head (indoors)", "on");
        Assert.Equal("", Options.Blocklist);
        GameFixture.Reset();
    }

    [Fact]
    public void Reload_enemy_lists_applies_an_edited_file_at_once_in_play()
    {
        GameFixture.Land();
        string path = Settings.Blocklist.ConfigFile.ConfigFilePath;
        string text = File.ReadAllText(path);
        text = Regex.Replace(text, "^Blocklist = .*$", "Blocklist = centipede, HoarderBug", RegexOptions.Multiline);
        text = Regex.Replace(text, "^ExtraTypes = .*$", "ExtraTypes = Flowerman", RegexOptions.Multiline);
        File.WriteAllText(path, text);
        // The reload reply counts the entries read from the file: two blocked, one extra.
        Assert.Equal("2 blocked, 1 extra", Use("Reload enemy lists"));
        Assert.Equal("Flowerman", Options.ExtraTypes);

        // One small enemy indoors: of the small ones only the Spore Lizard is left.
        Game.Go("inside");
        GameFixture.Hold(PresentKind.KrampusBox);
        Use("Force next outcome", "H1 one small enemy");
        // Opening waits out the warning time plus 2 s so the enemy has spawned before the list is
        // read.
        GameFixture.Open(Options.WarningSeconds + 2f);
        var spawned = RoundManager.Instance.SpawnedEnemies.Where(e => e != null).Select(e => e.enemyType.name).ToList();
        Assert.NotEmpty(spawned);
        Assert.All(spawned, n => Assert.Equal("Puffer", n));
        GameFixture.Reset();
    }

    [Fact]
    public void Refusals_read_as_the_code_says()
    {
        GameFixture.Reset();
        Assert.Equal("hold a present first", Use("Open the held present now"));
        Assert.Equal("land on a moon first", Use("Fill this moon"));
        GameFixture.Land(2);
        Assert.Equal("land on a moon first", Use("Fill this moon"));
        GameFixture.Reset();
        // With no lobby, spawning and filling are refused, while the Christmas setting is saved
        // for the next hosting.
        OutOfLobby(() =>
        {
            Assert.Equal("join a lobby first", Use("Spawn present", "Parcel"));
            Assert.Equal("join a lobby first", Use("Fill this moon"));
            Assert.Equal("Christmas Off: saved; it counts when you host", Use("Christmas", "Off"));
        });
        GameFixture.Reset();
    }

    [Fact]
    public void On_a_client_the_host_rows_and_the_Christmas_rows_say_the_host_decides()
    {
        GameFixture.Reset();
        // Starts the example program as a client on the fixture's port with its own temporary
        // folder; using var disposes it when the test ends.
        using var client = new ExampleProcess("join", "--port", _game.Port.ToString(), "--dir", Dir());
        client.Wait(20, "joined port");
        // Each text command uses a row by index and value; the client must answer each one with
        // the host-decides refusal before the next is sent, and nothing may be spawned.
        foreach (var row in new[] { "menu 2 Parcel", "menu 0 On", "menu 1 24 Dec", "menu 6" })
        {
            client.Send(row);
            client.Wait(20, "the host decides");
        }
        Assert.DoesNotContain("spawned", client.Out);
    }

    [Fact]
    public void Christmas_follows_mode_and_test_date_and_the_host_decides_and_says_why()
    {
        GameFixture.Reset();
        Settings.Verbose.Value = true;
        var said = _game.Listen();
        Assert.Equal("Christmas Off: off for everyone (set to Off)", Use("Christmas", "Off"));
        Assert.False(Plugin.Xmas.On);
        Assert.Equal("Off", Line("Holiday", "Christmas"));
        Use("Christmas", "Auto");
        // With Auto, a test date outside 1 Dec to 6 Jan turns Christmas off, and the file stores
        // the date as month-day, 02-01.
        Assert.Equal("test date 1 Feb: off for everyone (Auto, 1 Feb (test date) is outside 1 Dec to 6 Jan)",
            Use("Christmas test date", "1 Feb"));
        Assert.Equal("02-01", Line("Holiday", "ChristmasTestDate"));
        Game.Land(0);
        Engine.Run(0.1f);
        Assert.Empty(PresentItem.All);
        Assert.Contains("No presents: out of season (Auto, 1 Feb (test date) is outside 1 Dec to 6 Jan).", said());
        Game.Leave();

        Assert.Equal("test date 24 Dec: on for everyone (Auto, 24 Dec (test date) is in 1 Dec to 6 Jan)",
            Use("Christmas test date", "24 Dec"));
        Assert.Contains("Presents: Christmas on (Auto, 24 Dec (test date) is in 1 Dec to 6 Jan; test date 12-24).", said());
        // The test date is moved back outside the season so that On is seen to win over it.
        Use("Christmas test date", "1 Feb");
        Assert.Equal("Christmas On: on for everyone (set to On)", Use("Christmas", "On"));

        // A new lobby decides afresh from the settings it finds, and says why.
        Plugin.Xmas.Mode.Value = ChristmasMode.Auto;
        OutOfLobby(() => Assert.False(Plugin.Xmas.On));
        Assert.Matches(@"Presents: Christmas off \(Auto, 1 Feb \(test date\) is outside 1 Dec to 6 Jan; (lobby opened|in orbit)\)",
            said().Split('\n').Last(l => l.Contains("Christmas off")));
        Assert.False(Plugin.Xmas.On);
        GameFixture.Reset();
    }

    [Fact]
    public void Season_rules_for_dates_modes_and_test_dates()
    {
        // Mid-June 2027 as now: a month-day form takes now's year, a full date keeps its own, and
        // surrounding spaces are allowed.
        var now = new DateTime(2027, 6, 15, 13, 0, 0);
        Assert.True(Season.TryParse("12-24", now, out var d) && d == new DateTime(2027, 12, 24));
        Assert.True(Season.TryParse(" 2026-01-06 ", now, out d) && d == new DateTime(2026, 1, 6));
        Assert.False(Season.TryParse("02-29", now, out _));
        Assert.True(Season.TryParse("02-29", new DateTime(2028, 1, 1), out _));
        foreach (var bad in new[] { "", "  ", null, "24-12", "2026-13-01", "12/24", "Dec 24" })
            Assert.False(Season.TryParse(bad, now, out _), bad);

        // An unparsable test date falls back to now's date with over false; a valid one replaces
        // it with over true.
        Assert.Equal(now.Date, Season.Today("nonsense", now, out bool over));
        Assert.False(over);
        Assert.Equal(new DateTime(2027, 2, 1), Season.Today("02-01", now, out over));
        Assert.True(over);

        // The season runs 1 Dec to 6 Jan inclusive, across the new year: 6 Jan and 1 Dec are in, 7
        // Jan and 30 Nov are out; On and Off ignore the date.
        foreach (var (m, day, on) in new[] {
            (1, 1, true), (1, 6, true), (1, 7, false), (11, 30, false), (12, 1, true), (12, 31, true), (6, 15, false) })
        {
            var date = new DateTime(2027, m, day);
            Assert.Equal(on, Season.Decide(ChristmasMode.Auto, date));
            Assert.True(Season.Decide(ChristmasMode.On, date));
            Assert.False(Season.Decide(ChristmasMode.Off, date));
        }
        Assert.Equal("Auto, 7 Jan is outside 1 Dec to 6 Jan", Season.Why(ChristmasMode.Auto, new DateTime(2027, 1, 7), false));

        // With no test date the real date decides.
        GameFixture.Reset();
        Plugin.Xmas.Mode.Value = ChristmasMode.Auto;
        Assert.Equal(Season.IsChristmas(DateTime.Now), Plugin.Xmas.On);
        GameFixture.Reset();
    }

    static string Dir()
    {
        // A new folder under the temp path on each call, named by a GUID, so each process gets its
        // own config folder.
        string d = Path.Combine(Path.GetTempPath(), "presents-menu-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void Config_file_edited_between_runs_applies_at_start_and_no_menu_still_plays()
    {
        string dir = Dir();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // Written before the host starts: a one-second hold, amount 2, at most 10 a day, Christmas
        // on.
        var cfg = new StringBuilder("[Host]\nHoldSeconds = 1\nAmount = 2\nMaxPerDay = 10\n[Holiday]\nChristmas = On\n");
        // Every kind's weight is 0 except the Gold Hatbox's, which is 1, so the plan should hold
        // only Gold Hatboxes.
        foreach (PresentKind k in Enum.GetValues(typeof(PresentKind)))
            cfg.Append($"[{Catalog.Of(k).Key}]\nWeight = {(k == PresentKind.GoldHatbox ? 1 : 0)}\n");
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "prirovan.naughtyornice.cfg"), cfg.ToString());

        // Hosts on a free port with no menu, so the menu command below is answered with no row 0.
        using var host = new ExampleProcess("host", "--port", GameFixture.FreePort().ToString(), "--dir", dir, "--no-menu");
        host.Wait(20, "hosting on port");
        host.Send("menu 0");
        host.Wait(20, "no row 0");
        host.Send("land 0");
        host.Wait(20, "landed on");
        // The backreference requires the placed count to equal the planned count, with every
        // listed kind GoldHatbox.
        Assert.Matches(@"(\d+) of \1 presents placed \(GoldHatbox(, GoldHatbox)*\)", host.Out);
        string id = Regex.Match(host.Out, @"spawned Gold Hatbox #(\d+)").Groups[1].Value;
        host.Send("grab " + id);
        host.Wait(20, "holding Gold Hatbox #" + id);
        // One second of hold, from the file, opens it: the default two would not.
        host.Send("use 1.2");
        host.Wait(20, "released use after");
        host.Send("wait 0.5", "status");
        Assert.StartsWith("hand: empty;", host.Wait(20, "hand: "));
    }
}
