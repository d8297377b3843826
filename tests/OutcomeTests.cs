/*
 * Runs each present outcome end to end in the running game. Each test lands on a moon through
 * GameFixture and moves the host with Game.Go. It then forces an outcome through the menu row or
 * sets a seed, opens a held present, and advances time with Engine.Run. Finally it checks spawned
 * items, enemies, player state or the log text captured by _game.Listen. Expected values are
 * recomputed from PresentRules with the same seed and multipliers, so the tests follow the rules
 * rather than fixed numbers. All tests share the "game" collection fixture, so they run one at a
 * time against one game whose state carries over unless a test resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModMenu;
using Presents;
using Presents.Rules;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

// Every outcome paying out from a present opened by the host: forced with the menu's "Force next
// outcome" row, or rolled from a chosen seed.
[Collection("game")]
public class OutcomeTests
{
    /// <summary>
    /// The shared fixture, used here only for Listen; tests call Listen again whenever they want a
    /// fresh capture to search.
    /// </summary>
    readonly GameFixture _game;
    public OutcomeTests(GameFixture game) => _game = game;

    static PlayerControllerB Me => Game.Me;
    /// <summary>
    /// Finds the row by its exact label and passes the value to MenuApi.Use, returning the row's
    /// reply text; a label that matches no row gives index -1.
    /// </summary>
    static string Menu(string label, string value) => MenuApi.Use(MenuApi.Rows.FindIndex(r => r.Label == label), value);
    /// <summary>
    /// Diffing this set before and after an opening leaves exactly what the opening spawned;
    /// presents are left out so the opened box itself never shows up.
    /// </summary>
    static List<GrabbableObject> Loose() => Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !(g is PresentItem)).ToList();
    /// <summary>
    /// Horizontal distance only, so the height an item settles at does not affect position checks.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    /// <summary>
    /// Loot value at multipliers 0.4 and 1, the settings RulesTests treats as usual, so expected
    /// values match what the game pays.
    /// </summary>
    static int Value(Outcome o, PresentItem p) => PresentRules.LootValue(o, p.Seed, 0.4, 1);
    static List<EnemyAI> Enemies() => RoundManager.Instance.SpawnedEnemies.ToList();
    /// <summary>
    /// Counts exact whole-line matches, so repeated events are counted, unlike Contains.
    /// </summary>
    static int Lines(Func<string> said, string line) => said().Split('\n').Count(l => l == line);
    /// <summary>
    /// Sums the live particles of every system whose name starts with the prefix; a count above
    /// zero shows the effect is playing.
    /// </summary>
    static int Particles(string name) => Object.FindObjectsOfType<ParticleSystem>().Where(s => s.name.StartsWith(name)).Sum(s => s.particleCount);
    // Where the warnings growl: 1 m above each spot an enemy is planned for.
    static List<Vector3> Growls() => Object.FindObjectsOfType<AudioSource>()
        .Where(a => a.isPlaying && a.clip?.name == "Presents.Plain.growl").Select(a => a.transform.position - Vector3.up).ToList();
    /// <summary>
    /// The first seed from 1 upward that fits; First throws if none of the 100000 do.
    /// </summary>
    static int Seed(Func<int, bool> fits) => Enumerable.Range(1, 100000).First(fits);

    // Forces the outcome (null: rolled), holds a present (with that seed, if given) and opens it: the
    // present, where it was, and what came out.
    static (PresentItem p, Vector3 at, List<GrabbableObject> got) Open(Outcome? o, PresentKind kind = PresentKind.Parcel, int seed = 0, float after = 1.5f)
    {
        // The row takes the outcome's enum index plus one; its reply must confirm that outcome or
        // the test stops here.
        if (o != null) Assert.Equal("the next present opened gives " + o, Menu("Force next outcome", ((int)o + 1).ToString()));
        var p = GameFixture.Hold(kind);
        // A seed of 0 means the present keeps its own seed, so 0 itself can never be forced.
        if (seed != 0) p.SetSeed(seed);
        Engine.Step();
        // Taken before opening, since what came out is compared against where the present was.
        var at = p.transform.position;
        var before = Loose();
        GameFixture.Open(after);
        // Only items already spawned when GameFixture.Open returns are counted, so outcomes that
        // drop later need a larger after.
        return (p, at, Loose().Except(before).ToList());
    }

    // Slots 1 and 2 taken by crewmates (as if joined) while it runs.
    static void WithCrew(Action<PlayerControllerB[]> run)
    {
        // Slot 0 is the host; only slots 1 and 2 are borrowed.
        var crew = StartOfRound.Instance.allPlayerScripts;
        // The finally block clears the flags, and the dead flag too, even when an assertion
        // throws, so later tests in the shared game see only the host.
        try { crew[1].isPlayerControlled = crew[2].isPlayerControlled = true; run(crew); }
        finally { crew[1].isPlayerControlled = crew[2].isPlayerControlled = crew[2].isPlayerDead = false; }
    }

    [Fact]
    public void Scrap_is_the_moons_by_rarity_valued_and_lands_where_opened_or_in_the_ship()
    {
        GameFixture.Land(0);
        Game.Go("outside");
        var (p, at, got) = Open(Outcome.S1);
        // The moon's scrap with positive rarity, minus the Gift, in table order, as the outcome is
        // expected to pick from.
        var table = StartOfRound.Instance.currentLevel.spawnableScrap.Where(s => s.rarity > 0 && s.spawnableItem.itemName != "Gift").ToList();
        // Rolls the same way the pick is expected to: System.Random seeded with Seed*31 plus the
        // outcome's number, over the total rarity.
        int roll = new System.Random(p.Seed * 31 + (int)Outcome.S1).Next(table.Sum(s => s.rarity));
        var item = Assert.Single(got);
        // Walks the table subtracting rarities until the roll goes negative; with rarities 10, 30,
        // 60 and a roll of 35 the steps give 25 then -5, so the second entry is chosen.
        Assert.Equal(table.First(s => (roll -= s.rarity) < 0).spawnableItem, item.itemProperties);
        Assert.Equal(Value(Outcome.S1, p), item.scrapValue);
        // Outside it must lie within 5 cm of the opening spot, on the ground at about 0.05 m
        // height.
        Assert.True(Flat(item.transform.position, at) < 0.05f && Mathf.Abs(item.transform.position.y - 0.05f) < 0.05f);

        // Opened on the ship, in the ship.
        Game.Go("ship");
        (p, at, got) = Open(Outcome.S3);
        item = Assert.Single(got);
        Assert.Equal(Value(Outcome.S3, p), item.scrapValue);
        // Parented to the ship's elevatorTransform, so it moves with the ship.
        Assert.Same(StartOfRound.Instance.elevatorTransform, item.transform.parent);
        Assert.True(item.isInShipRoom && Flat(item.transform.position, at) < 0.05f);
    }

    [Fact]
    public void A_pile_is_split_and_laid_in_a_ring_except_toward_a_wall()
    {
        // A seed whose first piece points along +x, into a wall 0.25 m off: it stays in the middle.
        int seed = Seed(s => Math.Cos(PresentRules.LookSeed(s) / 4096.0 * 2 * Math.PI
            / PresentRules.SplitPile(PresentRules.LootValue(Outcome.S4, s, 0.4, 1), s).Length) > 0.9);
        // In the seed search above, the first piece's angle is LookSeed/4096 of a turn divided by
        // the piece count, and cos > 0.9 keeps it within about 26° of +x. For example, LookSeed
        // 512 with 2 pieces gives 45°/2 = 22.5°.
        GameFixture.Land(0);
        Game.Go("inside", -20.45f, -25.5f);
        Me.transform.rotation = Quaternion.identity;
        var (p, at, got) = Open(Outcome.S4, seed: seed);
        var pile = PresentRules.SplitPile(Value(Outcome.S4, p), seed);
        // Values are compared sorted, because which piece lands where is not pinned.
        Assert.Equal(pile.OrderBy(v => v), got.Select(g => g.scrapValue).OrderBy(v => v));
        // The wall lies 0.25 m along +x at x = -20.2, so no piece may cross it, and all must count
        // as inside the factory.
        Assert.All(got, g => Assert.True(g.transform.position.x < -20.2f && g.isInFactory));
        // The one piece that would face the wall stays at the centre; every other piece sits on
        // the 0.4 m ring.
        Assert.Single(got, g => Flat(g.transform.position, at) < 0.05f);
        Assert.Equal(pile.Length - 1, got.Count(g => Mathf.Abs(Flat(g.transform.position, at) - 0.4f) < 0.05f));
    }

    [Fact]
    public void The_jackpot_is_the_moons_best_scrap_not_a_gift()
    {
        GameFixture.Land(0);
        var (p, _, got) = Open(Outcome.J1);
        // On moon 0 the best scrap is expected to be the Large axle, never the Gift.
        Assert.Equal(("Large axle", Value(Outcome.J1, p)), got.Select(g => (g.itemProperties.itemName, g.scrapValue)).Single());
    }

    [Fact]
    public void Tools_come_by_name_and_one_each_for_the_living_crew()
    {
        GameFixture.Land(0);
        string basic = "Flashlight|Walkie-talkie|Spray paint";
        // Each tier must give a single tool from its own list, worth nothing as scrap.
        foreach (var (o, names) in new[] { (Outcome.I1, basic), (Outcome.I2, "Pro-flashlight|Shovel|Stun grenade|TZP-Inhalant"),
                     (Outcome.I3, "Metal bat|Pistol ammo|Shell box|Rifle ammo") })
        {
            var tool = Assert.Single(Open(o).got);
            Assert.Contains(tool.itemProperties.itemName, names.Split('|'));
            Assert.Equal(0, tool.scrapValue);
        }
        // I4: the host and a living crewmate get one each, a dead one none.
        WithCrew(crew =>
        {
            // Host plus the living crew[1] makes two, and the dead crew[2] gets none.
            crew[2].isPlayerDead = true;
            var got = Open(Outcome.I4).got;
            Assert.Equal(2, got.Count);
            Assert.All(got, g => Assert.Contains(g.itemProperties.itemName, basic.Split('|')));
        });
    }

    [Fact]
    public void Pranks_pop_give_coal_or_socks_and_push_back_unless_a_drop_is_near()
    {
        GameFixture.Land(0);
        Game.Go("outside");
        var said = _game.Listen();
        var (_, at, got) = Open(Outcome.P1, after: 1f);
        Assert.Empty(got);
        // The pop is logged as a noise at the opening spot with range 20 and loudness 0.7.
        Assert.Contains("noise at " + GameWorld.Fmt(at) + " range 20 loudness 0.7", said());
        Assert.True(Particles("Confetti") > 0);
        Engine.Run(1.5f);
        foreach (var (o, item) in new[] { (Outcome.P2, Catalog.Coal.Item), (Outcome.P4, Catalog.Socks.Item) })
        {
            var (p, _, gifts) = Open(o);
            Assert.Equal((item, Value(o, p)), gifts.Select(g => (g.itemProperties, g.scrapValue)).Single());
        }

        // The snowball shakes the camera and knocks the opener back, but not 2 m from the edge.
        foreach (var x in new[] { 0f, 58f })
        {
            // At x = 0 there is room to be pushed back; at x = 58 the edge is within 2 m, so the
            // player must not move at all.
            Game.Go("outside", x, 14f);
            said = _game.Listen();
            var from = Me.transform.position;
            Open(Outcome.P3, after: 4.5f);
            Assert.Contains("camera shake: Big", said());
            // Pushback goes along -z by more than 2 m; near the edge the position must stay
            // exactly the same.
            Assert.True(x == 0 ? from.z - Me.transform.position.z > 2f : from == Me.transform.position);
        }
    }

    [Fact]
    public void Buffs_heal_hold_the_sprint_and_glow_with_their_tips_until_they_end()
    {
        GameFixture.Land(0);
        Game.Go("outside");
        var said = _game.Listen();
        // Health drops from 100 to 40, so B1 must heal the full 60.
        Me.DamagePlayer(60);
        Open(Outcome.B1);
        Assert.Equal(100, Me.health);

        // B2 holds the meter for 60 s, B3 glows for 90 s, given 3.6 s apart.
        Open(Outcome.B2);
        Open(Outcome.B3);
        // The glow is a child Light found by name; it is null once the effect ends.
        Light Glow() => Me.GetComponentsInChildren<Light>().SingleOrDefault(l => l.name == "Presents.Glow");
        Assert.Contains("tip: Warm glow: You light up the room for a while.", said());
        // Running drains the sprint meter, so a meter above 0.95 shows the buff is holding it. At
        // this point about 4.5 s have passed since B2 was opened.
        Game.Run(true);
        Engine.Run(51.5f);
        Assert.True(Me.sprintMeter > 0.95f, "held at 56 s");
        // This brings the time to 62 s, past B2's 60 s, so the meter must now be draining.
        Engine.Run(6);
        Assert.InRange(Me.sprintMeter, 0.1f, 0.9f);
        // 92 s on B2's clock, with B3 opened 3.6 s later, is before B3's end at 93.6 s; the next
        // 2.5 s passes it.
        Engine.Run(30);
        Assert.NotNull(Glow());
        Engine.Run(2.5f);
        Assert.Null(Glow());

        // B4 heals everyone within 12 m and holds their sprint for 45 s; the tip is the opener's.
        Game.Run(false);
        Engine.Run(25);
        WithCrew(crew =>
        {
            // Crewmate 1 stands 5 m away, inside the 12 m reach, and crewmate 2 stands 15 m away,
            // outside it. Hence the healths of 100, 100 and 40.
            crew[1].transform.position = Me.transform.position + new Vector3(5, 0, 0);
            crew[2].transform.position = Me.transform.position + new Vector3(15, 0, 0);
            foreach (var q in crew.Take(3)) q.health = 40;
            said = _game.Listen();
            Open(Outcome.B4);
            Assert.Equal(new[] { 100, 100, 40 }, crew.Take(3).Select(q => q.health));
            // Exactly one tip line is logged, because only the opener gets it.
            Assert.Equal(1, Lines(said, "tip: Carol: You can run as far as you like for a while."));
            Game.Run(true);
            Engine.Run(42);
            Assert.True(Me.sprintMeter > 0.95f, "held at 43 s");
            // 42 s plus 4 s passes the 45 s hold, so the meter must be draining again.
            Engine.Run(4);
            Assert.InRange(Me.sprintMeter, 0.1f, 0.95f);
            Game.Run(false);
        });
    }

    [Fact]
    public void Santas_list_counts_valued_scrap_away_from_the_ship()
    {
        // Reset leaves only the ship, so no valued scrap is away from it.
        GameFixture.Reset();
        var said = _game.Listen();
        Open(Outcome.W1);
        Assert.Contains("tip: Santa's list: Nothing left to find.", said());

        GameFixture.Land(1);
        // Taken before the next opening; presents lying on the moon count too, since they are
        // scrap with a value.
        var away = Loose().Concat(PresentItem.All).Where(g => g.itemProperties.isScrap && g.scrapValue > 0).ToList();
        // The S1 scrap lands in the ship, so it adds nothing to the away count that W1 reports.
        Assert.Single(Open(Outcome.S1).got, g => g.isInShipRoom);
        said = _game.Listen();
        Open(Outcome.W1);
        Assert.Contains($"tip: Santa's list: {away.Count} scrap left to find, worth ${away.Sum(g => g.scrapValue)}.", said());
    }

    [Fact]
    public void Enemies_come_after_a_warning_unless_crowded_capped_or_blocked()
    {
        GameFixture.Land(0);
        Game.Go("inside");
        // H1: one small enemy, after the warning time, where the warning smoke drifts and growls.
        Open(Outcome.H1, after: 0.5f);
        // Exactly one warning plays, and its spot is the growl source's position 1 m down.
        var spot = Assert.Single(Growls());
        Assert.True(Particles("BlackSmoke") > 0);
        // With the 0.5 s wait, nothing has come by 3.7 s after opening, and the enemy is there by
        // 4.1 s.
        Engine.Run(3.2f);
        Assert.Empty(Enemies());
        Engine.Run(0.4f);
        var e = Assert.Single(Enemies());
        // The enemy must be one of the small types and stand exactly on the warned spot.
        Assert.True("Centipede|Hoarding bug|Puffer".Split('|').Contains(e.enemyType.enemyName) && Vector3.Distance(e.transform.position, spot) < 0.01f);

        // Nothing comes where someone has gone to stand.
        Open(Outcome.H1, after: 0.5f);
        spot = Assert.Single(Growls());
        // Standing on the warned spot stops the enemy; the count stays at the earlier one.
        Game.Go("inside", spot.x, spot.z);
        Engine.Run(4f);
        Assert.Single(Enemies());

        // A forced Bracken (MaxCount 1) fills one of H3's two places, and the pile still drops.
        Game.Go("inside");
        // The row takes the enemy's index in EnemyNames plus one.
        Menu("Force enemy", (Array.IndexOf(Presents.Debug.EnemyNames(), "Flowerman") + 1).ToString());
        var before = Loose();
        var p = Open(Outcome.H3, after: 4.5f).p;
        // Skip(1) passes over the earlier H1 enemy. Because a Bracken allows only one, H3's second
        // place stays empty.
        Assert.Equal("Flowerman", Enemies().Skip(1).Single().enemyType.enemyName);
        Assert.Equal(PresentRules.SplitPile(Value(Outcome.H3, p), p.Seed).Length, Loose().Except(before).Count());

        // With the small types blocked, H1 has no enemy to send: no warning, only its scrap.
        Menu("Force enemy", "off");
        // Blocked by asset name; with all small types blocked, H1 has nothing to send.
        Menu("Enemy blocklist", "Centipede, HoarderBug, Puffer");
        before = Loose();
        p = Open(Outcome.H1, after: 0.2f).p;
        Assert.Empty(Growls());
        Engine.Run(4.5f);
        // Still only the two from before.
        Assert.Equal(2, Enemies().Count);
        // H1 without an enemy pays one piece worth what S1 would.
        Assert.Equal(Value(Outcome.S1, p), Assert.Single(Loose().Except(before)).scrapValue);
    }

    [Fact]
    public void Enemy_spots_keep_their_distance_and_out_of_sight()
    {
        // Twice each: indoors from a room's corner (most of it in view) and beside a wall (the next room
        // just behind); outdoors from a corner facing the whole field, and from its middle.
        GameFixture.Land(1);
        // Each tuple is the place, x, z and yaw of the host's facing; each start is used twice so
        // that two different rolls are checked.
        var from = new[] { ("inside", -39f, -39f, 0f), ("inside", -20.45f, -25.5f, 0f), ("outside", 50f, 90f, 225f), ("outside", 0f, 14f, 0f) };
        foreach (var (where, x, z, yaw) in from.Concat(from))
        {
            Game.Go(where, x, z);
            Me.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Counted first, so Skip keeps only the enemies this opening sent.
            int had = Enemies().Count;
            var at = Open(Outcome.H3, after: 4.5f).at;
            var two = Enemies().Skip(had).Select(e => (e.enemyType, at: e.transform.position)).ToList();
            Assert.NotEmpty(two);
            // When two enemies come, their spots are at least 4 m apart.
            Assert.True(two.Count == 1 || Vector3.Distance(two[0].at, two[1].at) >= 4f);
            foreach (var (type, spot) in two)
            {
                bool inside = where == "inside", giant = type.enemyName == "ForestGiant";
                var to = spot - Me.transform.position;
                Assert.Equal(inside, !type.isOutsideEnemy);
                // Horizontal distance from the opening spot must be 14-28 m inside, 20-40 m
                // outside, and 30-45 m for a ForestGiant.
                Assert.InRange(Flat(spot, at), inside ? 14f : giant ? 30f : 20f, inside ? 28f : giant ? 45f : 40f);
                // Inside, a line from the camera to 1 m above the spot must hit geometry in
                // GameWorld.Mask. Outside, the spot must be at least 25 m away or at least 60° off
                // the view direction.
                Assert.True(inside ? Physics.Linecast(Me.gameplayCamera.transform.position, spot + Vector3.up, GameWorld.Mask)
                    : to.magnitude >= 25 || Vector3.Angle(Me.gameplayCamera.transform.forward, to) >= 60);
            }
        }
    }

    [Fact]
    public void The_fuse_blows_after_3_s_where_the_box_was_hurting_who_is_near()
    {
        GameFixture.Land(0);
        Game.Go("outside");
        var said = _game.Listen();
        var at = Open(Outcome.H4, after: 0.5f).at;
        Engine.Run(3f);
        // 3.5 s after opening, with the 0.5 s wait counted, it has not gone off yet.
        Assert.DoesNotContain("explosion", said());
        Engine.Run(0.4f);
        // It goes off 0.1 m above where the box was and takes 40 of the host's 100 health.
        Assert.Contains("explosion at " + GameWorld.Fmt(at + Vector3.up * 0.1f), said());
        Assert.Contains("you take 40 damage, health 60", said());

        Open(Outcome.H4, after: 0.5f);
        // Moving 5 m away during the fuse keeps the host out of reach; the second explosion still
        // happens, and health stays at 60.
        Game.Go("outside", 5f, 14f);
        Engine.Run(4f);
        Assert.Equal(2, said().Split('\n').Count(l => l.StartsWith("explosion at")));
        Assert.Equal(60, Me.health);
    }

    [Fact]
    public void A_blackout_cuts_power_for_45_s_unless_the_levers_are_thrown()
    {
        GameFixture.Land(0);
        Game.Go("inside");
        var rm = RoundManager.Instance;
        var box = Object.FindObjectOfType<BreakerBox>();
        var said = _game.Listen();
        Open(Outcome.H5);
        Assert.Contains("power off", said());
        Assert.False(rm.powerOn);
        Engine.Run(43.5f);
        // Still off about 45 s after opening, counting the open wait; one more second and power is
        // back.
        Assert.False(rm.powerOn);
        Engine.Run(1f);
        Assert.True(rm.powerOn);

        // Levers thrown during a blackout keep the power off; thrown before, there is no blackout.
        Open(Outcome.H5);
        // Throwing a lever during the blackout keeps the power off after the 45 s has run out.
        box.leversSwitchedOff = 1;
        Engine.Run(46f);
        Assert.False(rm.powerOn);
        said = _game.Listen();
        // Power is restored by hand while the lever stays thrown, so the next H5 must leave power
        // alone and log nothing about it.
        box.isPowerOn = rm.powerOn = true;
        Open(Outcome.H5);
        Assert.DoesNotContain("power", said());
        Assert.True(rm.powerOn);
    }

    [Fact]
    public void Bells_make_a_noise_every_1_5_s_for_30_s()
    {
        GameFixture.Land(0);
        Game.Go("outside");
        var said = _game.Listen();
        // Each bell is a noise at the opening spot with range 40 and loudness 0.95.
        string bell = "noise at " + GameWorld.Fmt(Open(Outcome.H6, after: 0.5f).at) + " range 40 loudness 0.95";
        Engine.Run(1f);
        Assert.Equal(1, Lines(said, bell));
        Engine.Run(30f);
        // Rings at 1.5, 3, ..., 30 s make 20 in the first 31.5 s after opening, and none come
        // after.
        Assert.Equal(20, Lines(said, bell));
        said = _game.Listen();
        Engine.Run(3f);
        Assert.DoesNotContain(bell, said());
    }

    [Fact]
    public void Off_the_moon_a_blackout_is_travel_scrap_and_enemies_stay_away()
    {
        var travel = new[] { "Big bolt", "Metal sheet", "Steering wheel", "V-type engine", "Cash register" };
        // Reset puts the game off the moon, in the ship.
        GameFixture.Reset();
        var said = _game.Listen();
        var (p, _, got) = Open(Outcome.H5);
        var item = Assert.Single(got);
        Assert.Contains(item.itemProperties.itemName, travel);
        // Without a moon, H5 pays one piece of travel scrap worth what S1 would, in the ship, and
        // cuts no power.
        Assert.True(item.scrapValue == Value(Outcome.S1, p) && item.isInShipRoom);
        Assert.DoesNotContain("power", said());

        // At the Company, H2 is its scrap (S2) only.
        GameFixture.Land(2);
        Game.Go("outside");
        var before = Loose();
        p = Open(Outcome.H2, after: 0.2f).p;
        Assert.Empty(Growls());
        Engine.Run(4.5f);
        item = Assert.Single(Loose().Except(before));
        Assert.True(travel.Contains(item.itemProperties.itemName) && item.scrapValue == Value(Outcome.S2, p));
        Assert.Empty(Enemies());
    }

    [Fact]
    public void Gates_forced_once_uncounted_daily_cap_switched_off_and_enemies_off()
    {
        // The first flag lets hostile outcomes through and the second lets enemies through, as
        // RulesTests checks.
        var open = new Gates(true, true, null);
        var krampus = PresentKind.KrampusBox;
        // The seed must roll H5 with hostile outcomes allowed and S4 with them shut, so reaching
        // the cap visibly changes its result.
        int seed = Seed(s => PresentRules.Roll(krampus, s, open) == Outcome.H5 && PresentRules.Roll(krampus, s, new Gates(false, true, null)) == Outcome.S4);
        GameFixture.Land(0);
        Game.Go("outside");
        var said = _game.Listen();
        var at = Open(Outcome.H6, krampus).at;
        Assert.Contains("noise at " + GameWorld.Fmt(at) + " range 40", said());
        // A forced outcome is used up by one opening and is not added to the hostile count.
        Assert.Null(Presents.Debug.ForcedOutcome);
        Assert.Equal(0, HostSide.HostileToday);

        // Rolled: a blackout, counted; then, with the cap at 1, the same seed rolls a pile.
        Open(null, krampus, seed);
        Assert.Contains("power off", said());
        Assert.Equal(1, HostSide.HostileToday);
        // With the cap at 1 and one already counted, hostile outcomes are shut for the rest of the
        // day.
        Menu("Most hostile per day", "1");
        var (p, _, got) = Open(null, krampus, seed);
        Assert.Equal(PresentRules.SplitPile(Value(Outcome.S4, p), seed).Length, got.Count);
        Assert.Equal(1, HostSide.HostileToday);

        // The pile switched off gives one piece of scrap instead.
        Menu("S4 a pile of scrap", "off");
        (p, _, got) = Open(null, krampus, seed);
        // With S4 disabled, the same roll pays one piece worth what S1 would.
        Assert.Equal(Value(Outcome.S1, p), Assert.Single(got).scrapValue);

        // Enemies off: H2 gives its scrap (S2) only, and is not counted.
        Menu("Reset today's hostile count", null);
        Menu("Enemies from presents", "off");
        (p, _, got) = Open(null, krampus, Seed(s => PresentRules.Roll(krampus, s, open) == Outcome.H2), after: 5f);
        Assert.Equal(Value(Outcome.S2, p), Assert.Single(got).scrapValue);
        Assert.Empty(Enemies());
        Assert.Equal(0, HostSide.HostileToday);
    }
}
