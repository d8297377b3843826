namespace Presents.Rules;

/// <summary>
/// What a present gives. Sent as a byte, so host and clients must share this order; add new
/// outcomes only at the end.
/// </summary>
public enum Outcome : byte
{
    S1, S2, S3, S4,                 // one scrap, better scrap, big scrap, a pile
    H1, H2, H3, H4, H5, H6,         // small enemy, enemy + scrap, two enemies + pile, fuse, blackout, bells
    J1,                             // the moon's best scrap
    I1, I2, I3, I4,                 // basic tool, good tool, bat or ammo, a tool each
    P1, P2, P3, P4,                 // popper, coal, snowball, socks
    B1, B2, B3, B4,                 // cocoa, sugar rush, warm glow, carol
    W1,                             // Santa's list

    // Aliases for the value bands of the mod's own items. Declared last so ToString keeps the
    // short names. Enum.GetValues lists S1 and P2 twice because of them.
    Coal = P2,
    Loot = S1,
}
