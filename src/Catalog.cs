using BepInEx;
using GameNetcodeStuff;
using Presents.Rules;
using UnityEngine;

namespace Presents
{
    // One ItemDef per thing the mod can introduce to
    // the game: the six presents, coal and socks.
    internal sealed class ItemDef
    {
        internal string Key;              // config section
        internal string Name;             // shown in the terminal, in play and on the radar
        internal string Model;            // base name of the model
        internal int ItemId;              // must not change once saves pin network ids to it
        internal float Pounds;            // carrying weight; 0 for the weightless ones
        internal bool TwoHanded;
        internal Vector3 Size;
        internal Color Grey;
        internal PresentKind? Kind;       // null for anything that is not a present
        internal GameObject Prefab;
        internal Item Item;               // the game's own description of it
    }

    // Item definitions and the text shown for them.
    internal static class Catalog
    {
        // No two items may share an id, and none of
        // these can ever be renumbered.
        internal static ItemDef Coal { get { return Items[6]; } }
        internal static ItemDef Socks { get { return Items[7]; } }
        /// <summary>
        /// Items must list the presents in PresentKind order, from index 0 up to 5, with coal and
        /// socks fixed at 6 and 7.
        /// </summary>
        internal static ItemDef Of(PresentKind kind) { return Items[(int)kind]; }

        // The name shown in-game and on the radar.
        internal static string Name(PresentKind kind) { return Of(kind).Name; }

        // The risk label shown on the scan card.
        internal static string Line(PresentKind kind) { return Lines[(int)kind]; }

        internal static string HintText(ShakeHint h)
        {
            switch (h)
            {
                case ShakeHint.Jingle: return "Something jingles.";
                case ShakeHint.Thud: return "Something solid thuds.";
                case ShakeHint.Rattle: return "Something rattles.";
                // Any hint other than the three above reads as a growl.
                default: return "Something growls.";
            }
        }

        /// <summary>
        /// Ordered by PresentKind value, like the first six entries of Items.
        /// </summary>
        private static readonly string[] Lines =
        {
            "Safe", "Harmless", "Gear", "Share it",
            "Dangerous. Worth it?", "Lucky",
        };

        private static ItemDef Present(
            PresentKind kind, string name, string model,
            float pounds, bool twoHanded,
            float w, float h, float d, Color c)
        {
            return new ItemDef
            {
                Key = kind.ToString(),
                Name = name,
                Model = model,
                ItemId = 41701 + (int)kind,
                Pounds = pounds,
                TwoHanded = twoHanded,
                Size = new Vector3(w, h, d),
                Grey = c,
                Kind = kind,
            };
        }

        internal static readonly ItemDef[] Items =
        {
            Present(PresentKind.Parcel, "Parcel", "parcel",
                8f, false, 0.26f, 0.24f, 0.26f,
                new Color(0.12f, 0.35f, 0.16f)),
            Present(PresentKind.StockingFiller, "Stocking Filler", "stocking_filler",
                3f, false, 0.44f, 0.11f, 0.32f,
                new Color(0.85f, 0.85f, 0.82f)),
            Present(PresentKind.LongBox, "Long Box", "long_box",
                14f, false, 0.62f, 0.16f, 0.17f,
                new Color(0.12f, 0.2f, 0.5f)),
            Present(PresentKind.CrewCrate, "Crew Crate", "crew_crate",
                35f, true, 0.6f, 0.44f, 0.52f,
                new Color(0.5f, 0.08f, 0.07f)),
            Present(PresentKind.KrampusBox, "Krampus Box", "krampus_box",
                24f, true, 0.26f, 0.53f, 0.24f,
                new Color(0.03f, 0.03f, 0.03f)),
            Present(PresentKind.GoldHatbox, "Gold Hatbox", "gold_hatbox",
                12f, false, 0.32f, 0.22f, 0.32f,
                new Color(0.75f, 0.55f, 0.15f)),
            new ItemDef
            {
                Key = "Coal",
                Name = "Lump of coal",
                Model = "coal",
                ItemId = 41707,
                Pounds = 2f,
                Size = new Vector3(0.205f, 0.104f, 0.132f),
                Grey = new Color(0.03f, 0.03f, 0.03f),
            },
            new ItemDef
            {
                Key = "Socks",
                Name = "Socks",
                Model = "socks",
                ItemId = 41708,
                Pounds = 0f,
                Size = new Vector3(0.311f, 0.101f, 0.474f),
                Grey = new Color(0.6f, 0.1f, 0.1f),
            },
        };
    }
}
