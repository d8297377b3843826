using System.Collections.Generic;

namespace Presents.Rules;

/// <summary>A dollar range, both ends included. The game stores raw value, dollars / 0.4.</summary>
internal readonly struct Band
{
    internal readonly int Min, Max;
    internal Band(int min, int max) { Min = min; Max = max; }
}

/// <summary>The fixed data: which box holds what, how often, and what it is worth.</summary>
internal static class Table
{
    // Per kind, in PresentKind order, outcome and weight. Each table matches the box's scan line,
    // and every outcome appears somewhere so none is dead weight in the menu.
    static readonly (Outcome O, int W)[][] Tables =
    {
        // Parcel, "Safe": nothing hostile.
        new[] { (Outcome.S1, 30), (Outcome.S2, 25), (Outcome.S3, 15), (Outcome.S4, 10), (Outcome.I1, 10), (Outcome.B1, 5), (Outcome.P4, 5) },
        // Stocking Filler, "Harmless": pranks and small treats.
        new[] { (Outcome.P1, 20), (Outcome.P2, 20), (Outcome.P3, 15), (Outcome.P4, 20), (Outcome.B1, 10), (Outcome.B2, 10), (Outcome.S1, 5) },
        // Long Box, "Gear": tools first.
        new[] { (Outcome.I1, 35), (Outcome.I2, 25), (Outcome.I3, 20), (Outcome.S2, 10), (Outcome.S1, 10) },
        // Crew Crate, "Share it": things for the whole crew.
        new[] { (Outcome.S3, 25), (Outcome.S4, 25), (Outcome.I4, 20), (Outcome.B4, 15), (Outcome.W1, 15) },
        // Krampus Box, "Dangerous. Worth it?": mostly hostile; the non-hostile rest keeps a closed
        // gate from turning it into a free jackpot.
        new[] { (Outcome.H1, 14), (Outcome.H2, 14), (Outcome.H3, 10), (Outcome.H4, 12), (Outcome.H5, 12), (Outcome.H6, 12),
                (Outcome.J1, 10), (Outcome.S4, 8), (Outcome.P2, 8) },
        // Gold Hatbox, "Lucky".
        new[] { (Outcome.J1, 25), (Outcome.S2, 25), (Outcome.S4, 20), (Outcome.B2, 10), (Outcome.B3, 20) },
    };

    internal static IReadOnlyList<(Outcome O, int W)> Of(PresentKind kind) => Tables[(int)kind];

    // A new array each call: Options keeps and edits its copy, the menu reads the normals.
    // The common boxes are 5, the generous ones 1.
    internal static int[] DefaultWeights() => new[] { 5, 5, 5, 1, 5, 1 };

    internal static bool IsHostile(Outcome o) => o >= Outcome.H1 && o <= Outcome.H6;

    internal static bool SpawnsEnemies(Outcome o) => o >= Outcome.H1 && o <= Outcome.H3;

    // The loot part of an enemy outcome survives; nothing else changes.
    internal static Outcome WithoutEnemies(Outcome o) => o switch
    {
        Outcome.H1 => Outcome.Loot,
        Outcome.H2 => Outcome.S2,
        Outcome.H3 => Outcome.S4,
        _ => o,
    };

    // What the contents would sound like: only hostile boxes growl.
    internal static ShakeHint TrueHint(Outcome o)
    {
        if (IsHostile(o)) return ShakeHint.Growl;
        switch (o)
        {
            case Outcome.S4: case Outcome.I1: case Outcome.I2: case Outcome.I3: case Outcome.I4:
                return ShakeHint.Rattle;   // loose pieces and tools
            case Outcome.S1: case Outcome.S2: case Outcome.S3: case Outcome.J1: case Outcome.P2: case Outcome.P3:
                return ShakeHint.Thud;     // one solid thing
            default:
                return ShakeHint.Jingle;   // poppers, socks, treats, the list
        }
    }

    // What an unopened box sells for. Safe boxes sell under their average loot, so opening pays;
    // the risky ones sell high, so keeping them shut is a real choice.
    internal static Band ShutRange(PresentKind kind) => kind switch
    {
        PresentKind.Parcel => new Band(20, 45),
        PresentKind.StockingFiller => new Band(8, 20),
        PresentKind.LongBox => new Band(25, 50),
        PresentKind.CrewCrate => new Band(40, 80),
        PresentKind.KrampusBox => new Band(60, 110),
        _ => new Band(70, 130),
    };

    // Only outcomes that drop valued scrap have a band; tools, buffs, hazards and the rest are zero.
    internal static Band LootRange(Outcome o) => o switch
    {
        Outcome.S1 => new Band(20, 50),
        Outcome.S2 => new Band(40, 80),
        Outcome.S3 => new Band(70, 120),
        Outcome.S4 => new Band(80, 160),   // the whole pile, split later
        Outcome.H2 => new Band(30, 60),
        Outcome.H3 => new Band(100, 180),
        Outcome.J1 => new Band(150, 260),
        Outcome.P2 => new Band(2, 6),
        Outcome.P4 => new Band(4, 10),
        _ => new Band(0, 0),
    };
}
