/*
 * Turns a customer's free-text timing into one of the fixed frequency words and works out when
 * that frequency is next due. Normalize picks the word by testing phrases in a set order. Details
 * takes an hour and a first date from the same answer. Next steps from that anchor and hour to the
 * first run after a given moment, and Friendly formats that moment for display.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>The long-hand times the people in the field ask for, mapped to the small set the runner knows.</summary>
internal static class Schedule
{
    /// <summary>
    /// Hour used when an answer names no time of day, and when Next gets an hour outside 1 to 23.
    /// </summary>
    public const int RunHour = 7;

    public static readonly string[] Words =
    {
        "Daily", "Weekdays", "Weekly", "Every 2 weeks", "Monthly",
        "Every 3 months", "Every 6 months", "Yearly", "As needed"
    };

    /// <summary>
    /// Index order matches DayOfWeek numbering with Sunday as 0, so DayOf's result compares
    /// directly with it.
    /// </summary>
    private static readonly string[] DayNames = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };
    private static readonly string[] MonthNames = { "january", "february", "march", "april", "may", "june",
        "july", "august", "september", "october", "november", "december" };

    public static string Normalize(string f)
    {
        if (string.IsNullOrEmpty(f)) return "As needed";
        // An exact match, ignoring case and outer spaces, returns the canonical spelling.
        foreach (string w in Words)
            if (string.Equals(w, f.Trim(), StringComparison.OrdinalIgnoreCase)) return w;
        string s = f.ToLowerInvariant();
        var eN = Regex.Match(s, @"^every ([2-6]) months$");
        if (eN.Success) return "Every " + eN.Groups[1].Value + " months";
        // Order matters because each test runs only when the earlier ones failed. "fortnight" and
        // "2 weeks" are caught before the plain "week" test, "6 months" before the 2-to-5 month
        // pattern, and "twice a year" before "year". "monday" becomes Weekly before its "day"
        // could mean Daily.
        if (s.StartsWith("only when") || s.Contains("as needed") || s.Contains("when i ask") || s.Contains("when i tell")) return "As needed";
        if (s.Contains("weekday") || s.Contains("weeknight") || s.Contains("monday to friday") || s.Contains("work day") || s.Contains("workday"))
            return "Weekdays";
        if (s.Contains("2 weeks") || s.Contains("two weeks") || s.Contains("other week") || s.Contains("fortnight")) return "Every 2 weeks";
        if (s.Contains("week") || DayOf(s) >= 0) return "Weekly";
        if (s.Contains("twice a year") || s.Contains("half year") || s.Contains("6 months") || s.Contains("six months")) return "Every 6 months";
        var n = Regex.Match(s, @"\b([2-5])\s+months");
        if (n.Success) return "Every " + n.Groups[1].Value + " months";
        if (s.Contains("three months") || s.Contains("season") || s.Contains("quarter")) return "Every 3 months";
        if (s.Contains("year") || MonthOf(s) >= 0) return "Yearly";
        if (s.Contains("month")) return "Monthly";
        if (s.Contains("day") || s.Contains("morning") || s.Contains("evening") || s.Contains("night") || s.Contains("daily")) return "Daily";
        if (s.Contains("game") || s.Contains("match") || s.Contains("race")) return "Daily";
        if (s.Contains("flight") || s.Contains("trip") || s.Contains("booking") || s.Contains("arrives")) return "Daily";
        if (s.Contains("election") || s.Contains("renewal") || s.Contains("before each") || s.Contains("deadline")) return "Monthly";
        return null;   // the caller asks again
    }

    /// <summary>An hour for the morning, noon or evening when the answer names one, and the first scheduled time for it when the words name a day or a month.</summary>
    public static void Details(string answer, DateTime now, out int hour, out DateTime anchor)
    {
        string s = (answer ?? "").ToLowerInvariant();
        // "fortnight" is removed first so it is not read as "night". The evening words win over
        // the noon words when both appear.
        hour = s.Contains("evening") || s.Replace("fortnight", "").Contains("night") || s.Contains("before bed") ? 18
             : s.Contains("lunch") || s.Contains("midday") || s.Contains("noon") ? 12 : RunHour;
        anchor = now;
        int day = DayOf(s);
        // The anchor is the next date with that weekday, today included, at midnight. Returning
        // here lets a day name outrank a month name.
        if (day >= 0) { anchor = now.Date; while ((int)anchor.DayOfWeek != day) anchor = anchor.AddDays(1); return; }
        int month = MonthOf(s);
        if (month >= 0)
        {
            anchor = new DateTime(now.Year, month + 1, 1);
            // A month whose first day at the chosen hour has already passed this year moves to
            // next year. With no day or month named, the anchor stays as now.
            if (anchor.AddHours(hour) <= now) anchor = anchor.AddYears(1);
        }
    }

    private static int DayOf(string s)
    {
        for (int i = 0; i < DayNames.Length; i++)
            if (Regex.IsMatch(s, @"\b" + DayNames[i])) return i;
        return -1;
    }

    private static int MonthOf(string s)
    {
        for (int i = 0; i < MonthNames.Length; i++)
            if (Regex.IsMatch(s, @"\b" + MonthNames[i] + @"\b")) return i;
        return -1;
    }

    public static bool IsScheduled(string f) { return f != null && f != "As needed"; }

    /// <summary>The next time a schedule is due at or after the given moment, or null for "as needed".</summary>
    public static DateTime? Next(string freq, DateTime anchor, DateTime after, int hour)
    {
        // Zero counts as unset, so midnight cannot be chosen.
        if (hour <= 0 || hour > 23) hour = RunHour;
        var at = after.Date.AddHours(hour);
        int monthsN = 0;
        if (freq == "Monthly") monthsN = 1;
        else if (freq == "Yearly") monthsN = 12;
        else if (freq != null)
        {
            var m = Regex.Match(freq, @"^Every ([2-6]) months$");
            if (m.Success) monthsN = int.Parse(m.Groups[1].Value);
        }
        if (monthsN > 0)
        {
            // Capping at 28 keeps every run on the same day, so an anchor on the 31st runs on the
            // 28th. Steps start from the anchor's own month: an anchor on the 15th of month 1 with
            // Every 3 months, asked late in month 5, goes 1, 4, 7 and returns the 15th of month 7.
            int day = Math.Min(anchor.Day, 28);
            var next = new DateTime(anchor.Year, anchor.Month, day, hour, 0, 0);
            while (next <= after) next = next.AddMonths(monthsN);
            return next;
        }
        switch (freq)
        {
            case "Daily":
                if (at <= after) at = at.AddDays(1);
                return at;
            case "Weekdays":
                // Weekend days are then skipped, so an ask on Friday evening lands on Monday.
                if (at <= after) at = at.AddDays(1);
                while (at.DayOfWeek == DayOfWeek.Saturday || at.DayOfWeek == DayOfWeek.Sunday) at = at.AddDays(1);
                return at;
            // Walks forward day by day to the first moment after `after` that falls on the
            // anchor's weekday, at most a week ahead.
            case "Weekly":
                while (at <= after || at.DayOfWeek != anchor.DayOfWeek) at = at.AddDays(1);
                return at;
            case "Every 2 weeks":
                // Fixed 14-day steps from the anchor date keep alternate weeks in phase. An anchor
                // still in the future is returned as is.
                var b = anchor.Date.AddHours(hour);
                while (b <= after) b = b.AddDays(14);
                return b;
            default:
                return null;
        }
    }

    /// <summary>Next run time for the confirm list, e.g. "Today 7:00 AM" or "Tomorrow 7:00 AM" or "Sat, May 30, 2026".</summary>
    public static string Friendly(DateTime? t, DateTime now)
    {
        if (t == null) return "";
        var d = t.Value;
        string time = d.ToString("h:mm tt", CultureInfo.InvariantCulture);
        if (d.Date == now.Date) return "Today " + time;
        if (d.Date == now.Date.AddDays(1)) return "Tomorrow " + time;
        if (d.Date == now.Date.AddDays(-1)) return "Yesterday " + time;
        // Dates other than yesterday, today and tomorrow show no time, and show the year only when
        // it differs from now's.
        string s = d.ToString("ddd, MMM d", CultureInfo.InvariantCulture);
        if (d.Year != now.Year) s += ", " + d.Year;
        return s;
    }
}
