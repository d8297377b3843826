using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Presents;
using Presents.Rules;
using StandIn;
using Xunit;

namespace Tests;

// Issue 5: a round hosted on the stand-in game, from landing to the opened present.
[Collection("game")]
public class HostTests
{
    readonly GameFixture _game;
    public HostTests(GameFixture game) => _game = game;

    /// <summary>
    /// Loose items on the moon: spawned, not held, and outside the ship room and elevator. Sorting
    /// by network id gives the order the placement test reads as spawn order.
    /// </summary>
    static List<GrabbableObject> OnMoon() => UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
        .Where(g => g.IsSpawned && !g.isHeld && !g.isInShipRoom && !g.isInElevator).OrderBy(g => g.NetworkObjectId).ToList();

    // Gives a held present the first seed whose roll, as the host would roll it now, is wanted.
    static void SeedFor(PresentItem p, Func<Outcome, bool> wanted)
    {
        // Tries seeds 1, 2, 3 and so on with no upper bound, so a predicate no seed satisfies
        // never returns; the gates are read now, so call it where the present will be opened,
        // after landing and option changes.
        for (int s = 1; ; s++)
            if (wanted(PresentRules.Roll(p.Kind, s, HostSide.CurrentGates()))) { p.SetSeed(s); return; }
    }

    /// <summary>
    /// Reads a private static field of FxRunner by reflection; a misspelt name gives a null
    /// FieldInfo and so a NullReferenceException.
    /// </summary>
    static T Fx<T>(string field) => (T)typeof(FxRunner).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    // ---- one test per job ----------------------------------------------------------------

    [Fact]
    public void Landing_in_season_places_the_planned_presents_after_the_scrap()
    {
        GameFixture.Land(0);
        var sor = StartOfRound.Instance;
        // Recomputes the plan from the level's scrap limit and map seed, so the expected kinds
        // follow whatever seed this landing got.
        var planned = PresentRules.PlanDay(sor.currentLevel.maxScrap, sor.randomMapSeed, Options.Weights, 1, 3);
        var items = OnMoon();
        var presents = items.OfType<PresentItem>().ToList();
        Assert.NotEmpty(planned);
        Assert.Equal(planned, presents.Select(p => p.Kind));
        // Every other item's id is below every present's, so the presents were spawned after the
        // scrap.
        Assert.True(items.Except(presents).Max(g => g.NetworkObjectId) < presents.Min(p => p.NetworkObjectId));
    }

    [Fact]
    public void Presents_only_turns_the_moon_scrap_into_presents_priced_by_ShutValue()
    {
        GameFixture.Reset();
        Settings.PresentsOnly.Value = true;
        var said = _game.Listen();
        Game.Land(0);
        var rm = RoundManager.Instance;
        var items = OnMoon();
        Assert.NotEmpty(items);
        Assert.All(items, g => Assert.IsAssignableFrom<PresentItem>(g));
        foreach (PresentItem p in items)
            Assert.Equal(PresentRules.ShutValue(p.Kind, p.Seed, rm.scrapValueMultiplier, Options.ValueMultiplier), p.scrapValue);
        // The game records the presents' prices, and no presents are placed on top of them.
        Assert.Equal(items.Sum(g => g.scrapValue), (int)rm.totalScrapValueInLevel);
        Assert.DoesNotContain("presents placed", said());
    }

    [Fact]
    public void Scan_card_shows_name_value_and_risk_line_after_every_value_change()
    {
        GameFixture.Land(0);
        var p = GameFixture.Hold(PresentKind.KrampusBox);
        var scan = p.GetComponentInChildren<ScanNodeProperties>();
        // Built from the current value on each call, so after the +7 change the expected text
        // moves with it.
        string Card() => "Value: $" + p.scrapValue + "\n" + Catalog.Line(PresentKind.KrampusBox);
        Assert.Equal("Krampus Box", scan.headerText);
        Assert.Equal(Card(), scan.subText);
        p.SetScrapValue(p.scrapValue + 7);
        Assert.Equal(Card(), scan.subText);
    }

    [Fact]
    public void Shaking_tips_the_hint_makes_a_noise_once_and_blocks_opening_for_a_while()
    {
        GameFixture.Land(0);
        var p = GameFixture.Hold(PresentKind.KrampusBox);
        // Taken before shaking, with the same gates and accuracy the host uses, so the tip text
        // can be predicted.
        var hint = PresentRules.Hint(p.Kind, p.Seed, HostSide.CurrentGates(), Options.ShakeAccuracy);
        var said = _game.Listen();
        Engine.Sounds = true;
        try { Game.Shake(); }
        finally { Engine.Sounds = false; }
        Assert.True(p.Shaken);
        Assert.Contains("tip: Krampus Box: " + Catalog.HintText(hint), said());
        Assert.Contains("noise at", said());
        Assert.Contains("sound: Presents.Plain.shake_", said());
        // Pressing use straight after a shake must not start an opening: Opener stays at -1, the
        // value it has while nobody is opening.
        Game.Press();
        Engine.Step();
        Assert.Equal(-1, p.Opener);
        Game.Release();
        Engine.Run(PresentItem.ShakeSeconds + 0.05f);
        // A second shake must not tip again: the log may hold exactly one line starting with tip:.
        Game.Shake(true);
        Assert.Single(said().Split('\n'), l => l.StartsWith("tip:"));
        Game.Press();
        Engine.Step();
        Assert.Equal(0, p.Opener);
        Game.Release();
    }

    [Fact]
    public void Holding_use_opens_rolls_reveals_and_removes_the_present()
    {
        GameFixture.Land(0);
        var p = GameFixture.Hold(PresentKind.Parcel);
        var rolled = PresentRules.Roll(p.Kind, p.Seed, HostSide.CurrentGates());
        var progress = new List<float>();
        var revealed = new List<Outcome>();
        Action<PresentItem, float> onProgress = (q, t) => { if (q == p) progress.Add(t); };
        Action<RevealInfo> onReveal = i => revealed.Add(i.Outcome);
        FxHooks.OpeningProgress += onProgress;
        FxHooks.Revealed += onReveal;
        try
        {
            Game.Press();
            // Half the hold time should report progress near 0.5; the 0.4 to 0.6 range leaves room
            // for frame steps.
            Engine.Run(Options.HoldSeconds / 2);
            Assert.Equal(0, p.Opener);
            Assert.InRange(progress.Last(), 0.4f, 0.6f);
            Engine.Run(Options.HoldSeconds / 2 + 0.05f);
            Assert.True(p.Opened);
            Assert.Null(Game.Me.currentlyHeldObjectServer);
            Assert.False(p.IsSpawned);
            // The reveal is delayed: nothing has arrived 0.7 s after the hold completed, and
            // exactly the rolled outcome has by 0.9 s.
            Engine.Run(0.7f);
            Assert.Empty(revealed);
            Engine.Run(0.2f);
            Assert.Equal(new[] { rolled }, revealed);
        }
        finally
        {
            // Release and unsubscribe run even on failure, so the held button and the hooks do not
            // carry into later tests sharing the fixture.
            Game.Release();
            FxHooks.OpeningProgress -= onProgress;
            FxHooks.Revealed -= onReveal;
        }
    }

    [Fact]
    public void Leaving_starts_a_new_day_and_resets_the_hostile_count()
    {
        GameFixture.Land(0);
        var p = GameFixture.Hold(PresentKind.KrampusBox);
        // Picks a seed that rolls H6, which the count below treats as hostile.
        SeedFor(p, o => o == Outcome.H6);
        GameFixture.Open();
        Assert.Equal(1, HostSide.HostileToday);
        Game.Leave();
        Assert.Equal(0, HostSide.HostileToday);
    }

    [Fact]
    public void Effects_build_on_first_use_and_run_through_every_phase()
    {
        var said = _game.Listen();
        GameFixture.Land(0);
        var p = GameFixture.Hold(PresentKind.Parcel);
        // The runner exists as soon as a present is held, before any shake or opening.
        Assert.NotNull(Fx<FxRunner>("_me"));
        Engine.Sounds = true;
        try
        {
            Engine.Run(2f);
            Game.Shake();
            Engine.Run(PresentItem.ShakeSeconds + 0.05f);
            GameFixture.Open();
        }
        finally { Engine.Sounds = false; }
        Assert.True(p.Opened);
        Assert.False(Fx<bool>("_broken"));
        Assert.True(Fx<FxRunner>("_me").gameObject.activeSelf);
        foreach (var sound in new[] { "shake_", "musicbox", "crinkle", "rip" }) Assert.Contains("sound: Presents.Plain." + sound, said());
        Assert.DoesNotContain("Effects are off", said());
        Assert.DoesNotContain("Effect failed", said());
    }

    // ---- the branches those jobs rest on -----------------------------------------------------

    [Fact]
    public void Out_of_season_and_at_the_Company_none_are_placed_but_year_round_places_them()
    {
        GameFixture.Reset();
        // With Christmas off and year-round not set, moon 0 gets no presents; year-round then
        // brings them back on moon 1 despite the season.
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.Off;
        Game.Land(0);
        Assert.Empty(OnMoon().OfType<PresentItem>());
        Game.Leave();
        Settings.YearRound.Value = true;
        Game.Land(1);
        Assert.NotEmpty(OnMoon().OfType<PresentItem>());
        Game.Leave();
        // Index 2, the Company per the test name, leaves no present at all even with year-round
        // on.
        Game.Land(2);
        Assert.Empty(PresentItem.All);
    }

    [Fact]
    public void Off_the_moon_the_hint_follows_the_outcome_the_location_allows()
    {
        GameFixture.Reset();
        Settings.ShakeAccuracy.Value = 0f;
        Debug.ForcedOutcome = Outcome.H5;
        var said = _game.Listen();
        GameFixture.Hold(PresentKind.KrampusBox);
        Game.Shake();
        // A blackout needs a moon: in orbit it is plain scrap, and the hint tells the truth about that.
        Assert.Contains("tip: Krampus Box: " + Catalog.HintText(Table.TrueHint(Outcome.S1)), said());
        // Shaking leaves the forced outcome set.
        Assert.Equal(Outcome.H5, Debug.ForcedOutcome);
    }

    [Fact]
    public void Releasing_early_pocketing_or_taking_damage_cancels_the_opening()
    {
        GameFixture.Land(0);
        // Each cancel runs on a fresh present half way through the hold; a full hold time then
        // passes to prove the opening does not resume.
        foreach (var cancel in new Action[] { () => Game.Release(), () => Game.Pocket(), () => Game.Me.DamagePlayer(5) })
        {
            var p = GameFixture.Hold(PresentKind.Parcel);
            Game.Press();
            Engine.Run(Options.HoldSeconds / 2);
            Assert.Equal(0, p.Opener);
            cancel();
            Engine.Run(Options.HoldSeconds);
            Assert.Equal(-1, p.Opener);
            Assert.False(p.Opened);
            Game.Release();
            p.NetworkObject.Despawn();
        }
    }

    [Fact]
    public void With_open_anywhere_off_orbit_and_the_Company_refuse_with_the_plugins_tip()
    {
        // The plugin's refusal texts for orbit and for the Company, checked both in the log and
        // from Debug.OpenHeld.
        const string orbit = "The ribbon won't budge up here.", company = "The Company only takes it wrapped.";
        GameFixture.Reset();
        Settings.OpenAnywhere.Value = false;
        var said = _game.Listen();
        var p = GameFixture.Hold(PresentKind.Parcel);
        GameFixture.Open();
        Assert.False(p.Opened);
        Assert.Contains("tip: Parcel: " + orbit, said());
        Assert.Equal(orbit, Debug.OpenHeld());
        p.NetworkObject.Despawn();
        Game.Land(2);
        p = GameFixture.Hold(PresentKind.Parcel);
        GameFixture.Open();
        Assert.False(p.Opened);
        Assert.Contains("tip: Parcel: " + company, said());
        p.NetworkObject.Despawn();
        Game.Leave();
        // An opening under way on a moon is called off when the ship leaves.
        Game.Land(0);
        p = GameFixture.Hold(PresentKind.Parcel);
        Game.Press();
        Engine.Run(Options.HoldSeconds / 2);
        Assert.Equal(0, p.Opener);
        // Leaving half way through the hold, with the button still down, must drop Opener to -1
        // and never open.
        Game.Leave();
        Engine.Run(Options.HoldSeconds);
        Assert.Equal(-1, p.Opener);
        Assert.False(p.Opened);
        Game.Release();
    }
}
