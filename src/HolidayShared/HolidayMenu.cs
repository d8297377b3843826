/*
 * Adds two choice rows to a menu tab, one for the Christmas mode and one for the test date. Each
 * picked row index is mapped to a config value and written to Holiday's entries. The reply shows
 * where that choice leaves the lobby.
 */
using System.Runtime.CompilerServices;
using ModMenu;

namespace HolidayShared;

// The Christmas rows on a mod's menu tab. Register is kept out of line so a
// game without the menu mod never has to resolve it.
internal static class HolidayMenu
{
    /// <summary>
    /// Modes matches ModeNames and Dates matches DateNames by index, so picking row 1 of the date
    /// row writes 12-24.
    /// </summary>
    private static readonly ChristmasMode[] Modes = { ChristmasMode.Auto, ChristmasMode.On, ChristmasMode.Off };
    private static readonly string[] ModeNames = { "Auto", "On", "Off" };
    private static readonly string[] DateNames = { "real date", "24 Dec", "1 Feb" };
    private static readonly string[] Dates = { "", "12-24", "02-01" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register(string tab, Holiday holiday)
    {
        MenuApi.Choice(tab, "Christmas", ModeNames, i => SetMode(holiday, Modes[i]), true, false,
            () => NotHosting(holiday),
            "Auto: 1 Dec to 6 Jan by your date. The host's pick counts for everyone and swaps the decorations now");
        MenuApi.Choice(tab, "Christmas test date", DateNames, i => SetDate(holiday, i), true, false,
            () => NotHosting(holiday),
            "testing: the date Auto pretends it is (ChristmasTestDate), for everyone");
    }

    /// <summary>
    /// The reason is given only on a client, where the host's decision stands.
    /// </summary>
    private static string NotHosting(Holiday h) => h.IsClient ? "the host decides" : null;

    // Setting the same value raises no change, so decide again by hand.
    private static string SetMode(Holiday h, ChristmasMode mode)
    {
        bool same = h.Mode.Value == mode;
        // When the value differs, this assignment already triggers Decide through the handlers
        // Holiday bound in its constructor.
        h.Mode.Value = mode;
        if (same)
            h.Decide("F6 row");
        return Said(h, "Christmas " + mode);
    }

    private static string SetDate(Holiday h, int i)
    {
        bool same = h.TestDate.Value == Dates[i];
        h.TestDate.Value = Dates[i];
        if (same)
            h.Decide("F6 row");
        return Said(h, i == 0 ? "test date cleared" : "test date " + DateNames[i]);
    }

    private static string Said(Holiday h, string what)
    {
        // Decide does nothing unless hosting, so off a host only the saved setting changes.
        if (!h.IsHost)
            return what + ": saved; it counts when you host";
        return what + ": " + (h.On ? "on" : "off") + " for everyone (" + h.Why + ")";
    }
}
