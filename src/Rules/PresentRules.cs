using System;
using System.Collections.Generic;

namespace Presents.Rules;

/// <summary>
/// Every roll a present makes. All of them are pure functions of their arguments, so the host can
/// roll again later (shake, then open) and get the same answer.
/// </summary>
internal static class PresentRules
{
    // One salt per question, so the look, the outcome and the value of one seed are unrelated
    // (a colour must never give the contents away). Spaced out so an index can be added.
    const uint SaltLook = 0x100, SaltRoll = 0x200, SaltHint = 0x300, SaltWrong = 0x400, SaltShut = 0x500,
        SaltLoot = 0x600, SaltPile = 0x700, SaltCount = 0x800, SaltKind = 0x900;

    // The game's raw value is dollars / 0.4; the moon's multiplier (usually 0.4) turns it back.
    const double RawPerDollar = 1 / 0.4;

    // Scrap per present: a moon's maxScrap of 20 gives two at amount 1.
    const double ScrapPerPresent = 10;

    // Our own mixer, not UnityEngine.Random or System.Random, so every runtime and peer agrees.
    static uint Mix(int seed, uint salt)
    {
        uint x = unchecked((uint)seed + salt * 0x9E3779B9u);
        x ^= x >> 16; x *= 0x7FEB352Du;
        x ^= x >> 15; x *= 0x846CA68Bu;
        x ^= x >> 16;
        return x;
    }

    static double Unit(int seed, uint salt) => Mix(seed, salt) / 4294967296.0;

    static int In(Band b, int seed, uint salt) => b.Min + (int)(Mix(seed, salt) % (uint)(b.Max - b.Min + 1));

    // The look travels as a ushort and is masked with 4095 on clients, so it must already fit.
    internal static int LookSeed(int seed) => (int)(Mix(seed, SaltLook) & 4095);

    internal static Outcome Roll(PresentKind kind, int seed, Gates gates)
    {
        var table = Table.Of(kind);
        int total = 0;
        foreach (var e in table) if (gates.HostileOpen || !Table.IsHostile(e.O)) total += e.W;
        // A kind with nothing left to roll gives plain scrap rather than nothing.
        if (total == 0) return Outcome.Loot;

        int pick = (int)(Unit(seed, SaltRoll) * total);
        Outcome o = Outcome.Loot;
        foreach (var e in table)
        {
            if (!gates.HostileOpen && Table.IsHostile(e.O)) continue;
            if ((pick -= e.W) < 0) { o = e.O; break; }
        }

        // Enemies off keeps the loot part; a switched-off outcome, before or after that, is scrap.
        var kept = gates.EnemiesEnabled ? o : Table.WithoutEnemies(o);
        return gates.Disabled.Contains(o) || gates.Disabled.Contains(kept) ? Outcome.Loot : kept;
    }

    internal static ShakeHint Hint(PresentKind kind, int seed, Gates gates, double accuracy)
    {
        var truth = Table.TrueHint(Roll(kind, seed, gates));
        if (Unit(seed, SaltHint) < accuracy) return truth;
        // A wrong hint is one of the other three, never the truth by chance.
        int wrong = (int)(Mix(seed, SaltWrong) % 3);
        return (ShakeHint)(wrong >= (int)truth ? wrong + 1 : wrong);
    }

    internal static int ShutValue(PresentKind kind, int seed, double moonMultiplier, double valueMultiplier) =>
        Scale(In(Table.ShutRange(kind), seed, SaltShut), moonMultiplier, valueMultiplier);

    internal static int LootValue(Outcome outcome, int seed, double multiplier, double valueMultiplier) =>
        Scale(In(Table.LootRange(outcome), seed, SaltLoot + (uint)outcome), multiplier, valueMultiplier);

    static int Scale(int dollars, double moon, double value) =>
        (int)Math.Round(dollars * RawPerDollar * moon * value);

    /// <summary>
    /// Two to four pieces of at least 1 that add up to value. A value too small for two pieces
    /// gives as many as it can (one piece holding everything at 1 or less).
    /// </summary>
    internal static int[] SplitPile(int value, int seed)
    {
        int n = Math.Max(1, Math.Min(2 + (int)(Mix(seed, SaltPile) % 3), value));
        if (n == 1) return new[] { value };

        var shares = new long[n];
        long sum = 0;
        for (int i = 0; i < n; i++) sum += shares[i] = 1 + Mix(seed, SaltPile + 1 + (uint)i) % 100;

        // Each piece gets 1, then its share of the rest; rounding leftovers go to the first.
        var pile = new int[n];
        int spare = value - n, given = 0;
        for (int i = 0; i < n; i++) given += pile[i] = 1 + (int)(spare * shares[i] / sum);
        pile[0] += value - given;
        return pile;
    }

    internal static PresentKind[] PlanDay(int maxScrap, int mapSeed, int[] weights, double amount, int maxPerDay)
    {
        // Rounded up or down by the seed so fractional counts still show up on average, and a
        // bigger moon or amount never gives fewer.
        double expected = Math.Max(0, maxScrap) * Math.Max(0, amount) / ScrapPerPresent;
        int count = Math.Min(Math.Max(0, maxPerDay), (int)Math.Floor(expected + Unit(mapSeed, SaltCount)));
        if (Total(weights) == 0) return new PresentKind[0];

        var kinds = new PresentKind[count];
        for (int i = 0; i < count; i++) kinds[i] = ByWeight(Mix(mapSeed, SaltKind + 1 + (uint)i), weights);
        return kinds;
    }

    internal static PresentKind ReplacementKind(int seed, int[] weights) => ByWeight(Mix(seed, SaltKind), weights);

    static int Total(int[] weights)
    {
        int total = 0;
        for (int k = 0; k < Math.Min(weights.Length, 6); k++) total += Math.Max(0, weights[k]);
        return total;
    }

    // Negative weights count as 0. All zero falls back to even odds: the callers need a kind.
    static PresentKind ByWeight(uint roll, int[] weights)
    {
        int total = Total(weights);
        if (total == 0) return (PresentKind)(roll % 6);
        long pick = roll % (uint)total;
        for (int k = 0; ; k++)
            if ((pick -= Math.Max(0, weights[k])) < 0) return (PresentKind)k;
    }
}
