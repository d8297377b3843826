/*
 * Checks PresentRules as pure functions over every PresentKind and a fixed spread of seeds, with
 * no game running. It covers whether rolls and hints repeat, how Gates filter outcomes, hint
 * accuracy at its extremes, pile splitting, the LookSeed range, value scaling and the caps on day
 * planning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Presents.Rules;
using Xunit;

namespace Tests;

public class RulesTests
{
    static readonly PresentKind[] Kinds = (PresentKind[])Enum.GetValues(typeof(PresentKind));
    /// <summary>
    /// 400 seeds spaced 7919 apart from -1,000,000, reaching 2,159,681, so negative and positive
    /// seeds are both covered.
    /// </summary>
    static readonly int[] Seeds = Enumerable.Range(0, 400).Select(i => i * 7919 - 1000000).ToArray();
    /// <summary>
    /// Both gates open and nothing disabled unless a set is given.
    /// </summary>
    static Gates Open(HashSet<Outcome> off = null) => new Gates(true, true, off ?? new HashSet<Outcome>());

    [Fact]
    public void Roll_and_hint_repeat_for_the_same_arguments()
    {
        foreach (var k in Kinds)
            foreach (var s in Seeds)
            {
                Assert.Equal(PresentRules.Roll(k, s, Open()), PresentRules.Roll(k, s, Open()));
                Assert.Equal(PresentRules.Hint(k, s, Open(), 0.5), PresentRules.Hint(k, s, Open(), 0.5));
            }
    }

    [Fact]
    public void Gates_keep_hostile_disabled_and_enemy_outcomes_out()
    {
        var closed = new Gates(false, true, new HashSet<Outcome>());
        var noEnemies = new Gates(true, false, new HashSet<Outcome>());
        // At least one seed must roll hostile when open, or the closed-gate check below would
        // prove nothing.
        Assert.Contains(Seeds, s => Table.IsHostile(PresentRules.Roll(PresentKind.KrampusBox, s, Open())));
        foreach (var k in Kinds)
            foreach (var s in Seeds)
            {
                Assert.False(Table.IsHostile(PresentRules.Roll(k, s, closed)));
                Assert.False(Table.SpawnsEnemies(PresentRules.Roll(k, s, noEnemies)));
                var rolled = PresentRules.Roll(k, s, Open());
                // Disabling exactly the rolled outcome must turn that roll into Outcome.Loot.
                Assert.Equal(Outcome.Loot, PresentRules.Roll(k, s, Open(new HashSet<Outcome> { rolled })));
            }
    }

    [Fact]
    public void Accuracy_one_always_tells_the_truth_and_zero_never()
    {
        foreach (var k in Kinds)
            foreach (var s in Seeds)
            {
                var truth = Table.TrueHint(PresentRules.Roll(k, s, Open()));
                Assert.Equal(truth, PresentRules.Hint(k, s, Open(), 1));
                var wrong = PresentRules.Hint(k, s, Open(), 0);
                // At accuracy 0 the hint always differs from the truth but stays within the
                // ShakeHint range Jingle to Growl.
                Assert.NotEqual(truth, wrong);
                Assert.InRange(wrong, ShakeHint.Jingle, ShakeHint.Growl);
            }
    }

    [Fact]
    public void SplitPile_gives_two_to_four_pieces_that_add_up()
    {
        // Values run 4, 11, ..., 298.
        for (int value = 4; value < 300; value += 7)
            foreach (var s in Seeds)
            {
                var pile = PresentRules.SplitPile(value, s);
                Assert.InRange(pile.Length, 2, 4);
                Assert.All(pile, p => Assert.True(p >= 1));
                Assert.Equal(value, pile.Sum());
            }
    }

    [Fact]
    public void LookSeed_fits_twelve_bits_for_any_seed()
    {
        // Adds int.MinValue, int.MaxValue and values around zero to the spread seeds.
        foreach (var s in Seeds.Concat(new[] { int.MinValue, int.MinValue + 1, -1, 0, int.MaxValue }))
            Assert.InRange(PresentRules.LookSeed(s), 0, 4095);
    }

    [Fact]
    public void Values_are_dollars_at_usual_settings_and_scale_with_both_multipliers()
    {
        foreach (var s in Seeds)
        {
            foreach (var k in Kinds)
            {
                int dollars = PresentRules.ShutValue(k, s, 0.4, 1);
                Assert.InRange(dollars, Table.ShutRange(k).Min, Table.ShutRange(k).Max);
                // Values scale linearly: 0.8 instead of 0.4 doubles them, and 3 instead of 1
                // triples them.
                Assert.Equal(2 * dollars, PresentRules.ShutValue(k, s, 0.8, 1));
                Assert.Equal(3 * dollars, PresentRules.ShutValue(k, s, 0.4, 3));
            }
            int loot = PresentRules.LootValue(Outcome.J1, s, 0.4, 1);
            Assert.InRange(loot, Table.LootRange(Outcome.J1).Min, Table.LootRange(Outcome.J1).Max);
            // Both changes at once multiply the jackpot value by 2 × 2 = 4.
            Assert.Equal(4 * loot, PresentRules.LootValue(Outcome.J1, s, 0.8, 2));
        }
    }

    [Fact]
    public void PlanDay_gives_none_at_amount_zero_and_never_more_than_the_cap()
    {
        var weights = Table.DefaultWeights();
        foreach (var s in Seeds)
        {
            // With the fourth argument 0 no entry is planned, and a cap of 3 limits even a large
            // first argument to exactly 3.
            Assert.Empty(PresentRules.PlanDay(30, s, weights, 0, 10));
            Assert.Equal(3, PresentRules.PlanDay(1000, s, weights, 2, 3).Length);
        }
    }
}
