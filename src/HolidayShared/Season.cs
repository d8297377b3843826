/*
 * Holds the date rules Holiday uses: parsing an optional test date, deciding on or off from mode
 * and date, and wording the reason. Every member is pure and takes the current date as an
 * argument.
 */
using System;
using System.Globalization;

namespace HolidayShared;

// Auto follows the date; On and Off force the season either way.
internal enum ChristmasMode { Auto, On, Off }

// Whether today is Christmas, a host setting both ways, and a test date.
internal static class Season
{
    /// <summary>
    /// The window crosses New Year, so it is tested by month: 31 Dec and 6 Jan count, 7 Jan does
    /// not.
    /// </summary>
    internal static bool IsChristmas(DateTime today) =>
        today.Month == 12 || (today.Month == 1 && today.Day <= 6);

    internal static bool Decide(ChristmasMode mode, DateTime today) =>
        mode == ChristmasMode.On || (mode == ChristmasMode.Auto && IsChristmas(today));

    internal static DateTime Today(string testDate, DateTime now, out bool overridden)
    {
        overridden = TryParse(testDate, now, out DateTime day);
        // Without a valid test date the real date is used, with its time of day dropped.
        return overridden ? day : now.Date;
    }

    internal static bool TryParse(string testDate, DateTime now, out DateTime day)
    {
        day = default;
        string trimmed = (testDate ?? "").Trim();
        if (trimmed.Length == 0)
            return false;
        // The full form is tried first; a short form such as 12-24 gets the current year put in
        // front. Something like 02-30 fails both and falls back to the real date.
        if (DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out day))
            return true;
        if (DateTime.TryParseExact(now.Year + "-" + trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out day))
            return true;
        return false;
    }

    internal static string Why(ChristmasMode mode, DateTime today, bool overridden)
    {
        if (mode == ChristmasMode.On) return "set to On";
        if (mode == ChristmasMode.Off) return "set to Off";
        // The invariant culture keeps month names such as Dec the same on every machine.
        string date = today.ToString("d MMM", CultureInfo.InvariantCulture) +
                      (overridden ? " (test date)" : "");
        return IsChristmas(today)
            ? "Auto, " + date + " is in 1 Dec to 6 Jan"
            : "Auto, " + date + " is outside 1 Dec to 6 Jan";
    }
}
