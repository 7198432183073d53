/*
 * Answers clock and calendar questions: the current time, date, weekday, year or month; fixed
 * facts about days in a year or week; how many times a weekday falls in a year; days between two
 * dates; days until a date or named holiday; and a date shifted by N days. TryMatch screens the
 * prompt, tries the day-arithmetic parsers, then weekday counts, then a general clock query, and
 * records the result as string slots in a BuiltinMatch. Invoke reads the "kind" slot and builds
 * the sentence from the other slots. Day arithmetic takes "today" from the injectable _utcToday.
 * The plain time, date, weekday, year and month answers, and the tense in weekday counts, read the
 * system clock through NowUnix instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.Builtins;

public sealed class DateTimeBuiltin : IHostBuiltinTool
{
    private static readonly ILanguage Lang = new English();

    /// <summary>
    /// Source of the current UTC date for day arithmetic and holiday resolution. Passing a fixed
    /// function to the constructor pins "today" for those paths only.
    /// </summary>
    private readonly Func<DateOnly> _utcToday;

    public DateTimeBuiltin(Func<DateOnly>? utcToday = null) =>
        _utcToday = utcToday ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));

    public string Name => "datetime";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        string lc = BuiltinPromptNormalize.LowerTrim(prompt);
        // Cheap substring gate: "today", "days" or "birthday" all pass because they contain a
        // clock word, so the token parsers below still decide.
        if (!MentionsClockWord(lc))
            return false;

        // Order matters: TryDaysUntil itself rejects prompts containing "between" or "add", and
        // the first parser that claims the prompt wins.
        if (TryDaysBetween(prompt, match) || TryDaysUntil(prompt, match) || TryAddDays(prompt, match))
            return true;

        var wdCount = WeekdayCountQuery.Read(Lang, prompt);
        if (wdCount is not null)
        {
            match.Set("kind", "weekday_count");
            match.Set("weekday",
                wdCount.WeekdayIndex.ToString(CultureInfo.InvariantCulture));
            match.Set("weekday_name", wdCount.WeekdayName);
            match.Set("year",
                wdCount.Year.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        ClockQuery? q = ClockQuery.Read(Lang, prompt);
        if (q is null)
            return false;

        // A query that names a place is left unmatched, so this tool answers only in UTC.
        if (q.Place is not null)
            return false;

        // Any ClockAsk value not listed falls through to "days_in_week".
        match.Set("kind", q.Kind switch
        {
            ClockAsk.Time => "time",
            ClockAsk.Date => "date",
            ClockAsk.Weekday => "weekday",
            ClockAsk.Year => "year",
            ClockAsk.Month => "month",
            ClockAsk.DaysInYear => "days_in_year",
            _ => "days_in_week",
        });
        return true;
    }

    private static bool MentionsClockWord(string lc) =>
        lc.Contains("time", StringComparison.Ordinal)
        || lc.Contains("date", StringComparison.Ordinal)
        || lc.Contains("day", StringComparison.Ordinal)
        || lc.Contains("year", StringComparison.Ordinal)
        || lc.Contains("month", StringComparison.Ordinal);

    /// <summary>
    /// Each kind expects the slots TryMatch set for it. int.Parse throws if "weekday", "year", "n"
    /// or "dir" are absent or not integers.
    /// </summary>
    public string Invoke(BuiltinMatch match)
    {
        return match.Get("kind", "") switch
        {
            "time" => "The current time is " + FormatTime(NowUnix()) + ".",
            "date" => "Today's date is " + FormatDate(NowUnix()) + " (UTC).",
            "weekday" => "Today is " + WeekdayName(NowUnix()) + ".",
            "year" => "It is " + FormatDate(NowUnix()).Split('-')[0] + ".",
            "month" => "It is " + MonthName(NowUnix()) + ".",
            "days_in_year" => "365 days (366 in a leap year).",
            "days_in_week" => "7 days.",
            "weekday_count" => WeekdayCount(
                int.Parse(match.Get("weekday", ""), CultureInfo.InvariantCulture),
                match.Get("weekday_name", ""),
                int.Parse(match.Get("year", ""), CultureInfo.InvariantCulture)),
            "days_between" => FormatDaysBetween(match),
            "days_until" => FormatDaysUntil(match),
            "add_days" => FormatAddDays(match),
            "unparseable" => match.Get("message", "I can't parse that date."),
            _ => "I can't tell.",
        };
    }

    /// <summary>
    /// The distance is absolute, so the order of the two dates does not matter. From the 10th to
    /// the 3rd of a month gives 7, and 1 gives the singular "day".
    /// </summary>
    private string FormatDaysBetween(BuiltinMatch match)
    {
        string fromRaw = match.Get("from", "");
        string toRaw = match.Get("to", "");
        if (!TryResolveDate(fromRaw, out DateOnly from) ||
            !TryResolveDate(toRaw, out DateOnly to))
            return "I can't parse that date.";

        int n = Math.Abs(to.DayNumber - from.DayNumber);
        string plural = n == 1 ? "day" : "days";
        return $"There are {n} {plural} between {FormatIso(from)} and {FormatIso(to)}.";
    }

    private string FormatDaysUntil(BuiltinMatch match)
    {
        string targetRaw = match.Get("target", "");
        if (!TryResolveDateOrCalendarName(targetRaw, out DateOnly target))
            return "I can't parse that date.";

        // Calendar names always resolve to today or a later date, so a negative delta can only
        // come from an explicit ISO date or from "today".
        DateOnly today = _utcToday();
        int delta = target.DayNumber - today.DayNumber;
        if (delta < 0)
        {
            delta = Math.Abs(delta);
            string pastPlural = delta == 1 ? "day" : "days";
            return $"{FormatIso(target)} was {delta} {pastPlural} ago.";
        }

        // The plural is chosen before the zero check. When delta is 0 the "Today is" sentence is
        // returned and the plural is unused.
        string plural = delta == 1 ? "day" : "days";
        if (delta == 0)
            return $"Today is {FormatIso(target)}.";

        return $"There are {delta} {plural} until {FormatIso(target)}.";
    }

    private string FormatAddDays(BuiltinMatch match)
    {
        int n = int.Parse(match.Get("n", ""), CultureInfo.InvariantCulture);
        int dir = int.Parse(match.Get("dir", ""), CultureInfo.InvariantCulture);
        string dateRaw = match.Get("date", "");
        if (!TryResolveDate(dateRaw, out DateOnly baseDate))
            return "I can't parse that date.";

        // TryAddDays only stores non-negative n, so the sign of the shift comes from dir alone.
        // For example, n=3 and dir=-1 give a shift of -3.
        int shift = n * dir;
        DateOnly result;
        try
        {
            // AddDays throws when the result would fall outside DateOnly's range, for example
            // shifting near year 9999. That case is reported as a parse failure.
            result = baseDate.AddDays(shift);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "I can't parse that date.";
        }

        int mag = Math.Abs(n);
        string plural = mag == 1 ? "day" : "days";
        if (dir < 0)
            return $"{mag} {plural} before {FormatIso(baseDate)} is {FormatIso(result)}.";
        return $"{mag} {plural} after {FormatIso(baseDate)} is {FormatIso(result)}.";
    }

    /// <summary>
    /// Matches "how many days until X" or "days till X". It needs a counting phrase around the
    /// first day word and an "until"/"till" after it with at least one token following. The target
    /// is every remaining token joined with spaces, which allows multi-word names like "christmas
    /// day".
    /// </summary>
    private bool TryDaysUntil(string prompt, BuiltinMatch match)
    {
        List<string> t = BuiltinPromptNormalize.Tokenize(prompt);
        if (t.Count < 3)
            return false;

        int daysPos = IndexOfDayWord(t);
        if (daysPos < 0 || !IsDaysCountAsk(t, daysPos))
            return false;

        int untilTill = -1;
        for (int i = daysPos + 1; i < t.Count; i++)
        {
            if (t[i] == "until" || t[i] == "till")
            {
                untilTill = i;
                break;
            }
        }
        if (untilTill < 0 || untilTill + 1 >= t.Count)
            return false;
        // "between" and "add" anywhere defer to the other two parsers.
        if (IndexOf(t, "between", 0) >= 0 || IndexOf(t, "add", 0) >= 0)
            return false;
        // A number right before the day word, as in "5 days until ...", is not a days-until
        // question, so it is rejected here.
        if (daysPos > 0 && int.TryParse(t[daysPos - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            return false;

        string targetRaw = JoinTokens(t, untilTill + 1, t.Count);
        if (targetRaw.Length == 0)
            return false;
        // Unlike the between and add forms, an unparseable target makes this parser decline rather
        // than produce an "unparseable" answer.
        if (!CanParseDateOrCalendarName(targetRaw))
            return false;

        match.Set("kind", "days_until");
        match.Set("target", targetRaw);
        return true;
    }

    /// <summary>
    /// Recognises "days between X and Y" and "days from X to Y" after a counting phrase. The first
    /// "and" after "between", or the first "to" after "from", splits the two dates, and each side
    /// must be non-empty.
    /// </summary>
    private static bool TryDaysBetween(string prompt, BuiltinMatch match)
    {
        List<string> t = BuiltinPromptNormalize.Tokenize(prompt);
        if (t.Count < 4)
            return false;

        int daysPos = IndexOfDayWord(t);
        if (daysPos < 0 || !IsDaysCountAsk(t, daysPos))
            return false;

        int betweenPos = IndexOf(t, "between", daysPos + 1);
        if (betweenPos >= 0)
        {
            int andPos = IndexOf(t, "and", betweenPos + 1);
            if (andPos <= betweenPos + 1 || andPos + 1 >= t.Count)
                return false;
            string fromRaw = JoinTokens(t, betweenPos + 1, andPos);
            string toRaw = JoinTokens(t, andPos + 1, t.Count);
            if (fromRaw.Length == 0 || toRaw.Length == 0)
                return false;
            return SetDaysBetweenSlots(match, fromRaw, toRaw);
        }

        int fromPos = IndexOf(t, "from", daysPos + 1);
        if (fromPos >= 0)
        {
            int toPos = IndexOf(t, "to", fromPos + 1);
            if (toPos <= fromPos + 1 || toPos + 1 >= t.Count)
                return false;
            string fromRaw = JoinTokens(t, fromPos + 1, toPos);
            string toRaw = JoinTokens(t, toPos + 1, t.Count);
            if (fromRaw.Length == 0 || toRaw.Length == 0)
                return false;
            return SetDaysBetweenSlots(match, fromRaw, toRaw);
        }

        return false;
    }

    /// <summary>
    /// Two shapes are tried: "add N day(s) to DATE", then "N day(s) after/before/from DATE". The
    /// first position that fits a shape decides the result. If its date text fails SetAddDaysSlots,
    /// the method returns false without trying later positions.
    /// </summary>
    private static bool TryAddDays(string prompt, BuiltinMatch match)
    {
        List<string> t = BuiltinPromptNormalize.Tokenize(prompt);
        if (t.Count < 4)
            return false;

        // The bound i + 4 < t.Count guarantees at least one token after "to".
        for (int i = 0; i + 4 < t.Count; i++)
        {
            if (t[i] != "add")
                continue;
            if (!int.TryParse(t[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0)
                continue;
            if (!(t[i + 2] is "day" or "days"))
                continue;
            if (t[i + 3] != "to")
                continue;
            string dateRaw = JoinTokens(t, i + 4, t.Count);
            if (dateRaw.Length == 0)
                continue;
            return SetAddDaysSlots(match, n, 1, dateRaw);
        }

        for (int i = 0; i + 3 < t.Count; i++)
        {
            if (!int.TryParse(t[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0)
                continue;
            if (!(t[i + 1] is "day" or "days"))
                continue;
            if (t[i + 2] != "after" && t[i + 2] != "before" && t[i + 2] != "from")
                continue;
            // "N days from X to Y" is a range, not a shift, so "from" is skipped when a "to"
            // appears after the first date token.
            if (t[i + 2] == "from" && (IndexOf(t, "to", i + 3) > i + 3))
                continue;

            int dir = t[i + 2] == "before" ? -1 : 1;
            string dateRaw = JoinTokens(t, i + 3, t.Count);
            if (dateRaw.Length == 0)
                continue;
            return SetAddDaysSlots(match, n, dir, dateRaw);
        }

        return false;
    }

    /// <summary>
    /// Returns false when either side does not even look like a date, letting other matchers try.
    /// When both look like dates but one fails strict parsing, it still claims the prompt as
    /// "unparseable" so the user gets a parse error.
    /// </summary>
    private static bool SetDaysBetweenSlots(BuiltinMatch match, string fromTok, string toTok)
    {
        if (!LooksLikeDateAttempt(fromTok) || !LooksLikeDateAttempt(toTok))
            return false;
        if (!CanParseDateToken(fromTok) || !CanParseDateToken(toTok))
        {
            match.Set("kind", "unparseable");
            match.Set("message", "I can't parse that date.");
            return true;
        }

        match.Set("kind", "days_between");
        match.Set("from", fromTok);
        match.Set("to", toTok);
        return true;
    }

    private static bool SetAddDaysSlots(BuiltinMatch match, int n, int dir, string dateTok)
    {
        if (!LooksLikeDateAttempt(dateTok))
            return false;
        if (!CanParseDateToken(dateTok))
        {
            match.Set("kind", "unparseable");
            match.Set("message", "I can't parse that date.");
            return true;
        }

        match.Set("kind", "add_days");
        match.Set("n", n.ToString(CultureInfo.InvariantCulture));
        match.Set("dir", dir.ToString(CultureInfo.InvariantCulture));
        match.Set("date", dateTok);
        return true;
    }

    /// <summary>
    /// A date attempt is a single token: a today word, or 8–10 characters of digits and dashes
    /// containing a dash. "1234-5-6" passes here but later fails the exact yyyy-MM-dd parse,
    /// becoming "unparseable". Because the joined date text must have no spaces, a trailing word
    /// after the date makes the match fail.
    /// </summary>
    private static bool LooksLikeDateAttempt(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Contains(' '))
            return false;
        if (IsTodayToken(raw))
            return true;
        if (raw.Length is >= 8 and <= 10 && raw.Contains('-'))
        {
            foreach (char c in raw)
            {
                if (!char.IsAsciiDigit(c) && c != '-')
                    return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Counts as a counting question when the day word follows "how many" or "number of", or is
    /// directly followed by between, from, until or till.
    /// </summary>
    private static bool IsDaysCountAsk(List<string> t, int daysPos)
    {
        if (daysPos >= 2 && t[daysPos - 2] == "how" && t[daysPos - 1] == "many")
            return true;
        if (daysPos >= 2 && t[daysPos - 2] == "number" && t[daysPos - 1] == "of")
            return true;
        if (daysPos + 1 < t.Count && t[daysPos + 1] is "between" or "from" or "until" or "till")
            return true;
        return false;
    }

    /// <summary>
    /// Only the first "day"/"days" token is considered by callers.
    /// </summary>
    private static int IndexOfDayWord(List<string> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i] is "day" or "days")
                return i;
        }
        return -1;
    }

    private static int IndexOf(List<string> t, string token, int start)
    {
        for (int i = start; i < t.Count; i++)
        {
            if (t[i] == token)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns "" for an empty or out-of-range span and clamps the end to the list length. A single
    /// token is returned as is.
    /// </summary>
    private static string JoinTokens(List<string> t, int start, int endExclusive)
    {
        if (start >= endExclusive || start >= t.Count)
            return "";
        endExclusive = Math.Min(endExclusive, t.Count);
        if (endExclusive - start == 1)
            return t[start];
        return string.Join(' ', t.GetRange(start, endExclusive - start));
    }

    private static string FormatIso(DateOnly d) =>
        d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A year is 52 weeks plus 1 day, or 2 days in a leap year, so only the weekday of Jan 1, and
    /// also Jan 2 in a leap year, occurs 53 times. For example, a leap year starting on a Monday
    /// has 53 Mondays and 53 Tuesdays and 52 of every other weekday. The comparison relies on
    /// DayOfWeek numbering Sunday as 0.
    /// </summary>
    private static string WeekdayCount(int weekday, string weekdayName, int year)
    {
        DateOnly jan1 = new(year, 1, 1);
        int span = DateTime.IsLeapYear(year) ? 2 : 1;
        int n = 52;
        for (int i = 0; i < span; i++)
        {
            if ((int)jan1.AddDays(i).DayOfWeek == weekday)
                n = 53;
        }

        // The tense compares against the system clock year, not _utcToday.
        int nowYear = int.Parse(FormatDate(NowUnix()).Split('-')[0], CultureInfo.InvariantCulture);
        string tense = year < nowYear ? "had" :
            year == nowYear ? "has" : "will have";
        return $"{year} {tense} {n} {weekdayName}s.";
    }

    private static ulong NowUnix() =>
        (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Converts Unix seconds to a UTC yyyy-MM-dd string using whole-day arithmetic. It shifts to a
    /// calendar starting in March of year 0, splits it into 400-year eras of 146097 days, and finds
    /// the year, day of year and month within the era. Treating March as the first month puts leap
    /// days at the year's end. Trace for 0 seconds: days=719468, era=4, doe=135080, yoe=369,
    /// doy=306, mp=10, d=1, m=1, yy=1969+1, giving "1970-01-01".
    /// </summary>
    internal static string FormatDate(ulong unixSeconds)
    {
        long days = (long)(unixSeconds / 86400UL) + 719468L;
        long era = (days >= 0 ? days : days - 146096L) / 146097L;
        ulong doe = (ulong)(days - era * 146097L);
        ulong yoe = (doe - doe / 1460UL + doe / 36524UL - doe / 146096UL) / 365UL;
        long y = (long)yoe + era * 400L;
        ulong doy = doe - (365UL * yoe + yoe / 4UL - yoe / 100UL);
        ulong mp = (5UL * doy + 2UL) / 153UL;
        ulong d = doy - (153UL * mp + 2UL) / 5UL + 1UL;
        ulong m = mp < 10UL ? mp + 3UL : mp - 9UL;
        // Months 1 and 2 belong to the following civil year because the computed year began in
        // March.
        long yy = y + (m <= 2UL ? 1 : 0);
        return $"{yy:D4}-{m:D2}-{d:D2}";
    }

    /// <summary>
    /// Drops whole days and splits the remainder. For example, 3725 seconds gives "01:02:05 UTC".
    /// </summary>
    internal static string FormatTime(ulong unixSeconds)
    {
        ulong secs = unixSeconds % 86400UL;
        ulong h = secs / 3600UL;
        ulong secs2 = secs % 3600UL;
        ulong min = secs2 / 60UL;
        ulong s = secs2 % 60UL;
        return $"{h:D2}:{min:D2}:{s:D2} UTC";
    }

    private static string WeekdayName(ulong unixSeconds)
    {
        long days = (long)(unixSeconds / 86400UL);
        string[] names =
        [
            "Sunday", "Monday", "Tuesday", "Wednesday",
            "Thursday", "Friday", "Saturday",
        ];
        // Unix day 0 was a Thursday, so adding 4 aligns the count with the Sunday-first table. Day
        // 0 maps to index 4.
        int idx = (int)(((days + 4L) % 7L));
        return names[idx];
    }

    private static string MonthName(ulong unixSeconds)
    {
        string date = FormatDate(unixSeconds);
        int m = int.Parse(date.Split('-')[1], CultureInfo.InvariantCulture);
        string[] months =
        [
            "", "January", "February", "March", "April",
            "May", "June", "July", "August",
            "September", "October", "November", "December",
        ];
        // The empty first entry makes the table 1-based. An out-of-range month falls back to the
        // raw date string.
        return m is > 0 and <= 12 ? months[m] : date;
    }

    private static bool IsTodayToken(string raw) =>
        raw is "today" or "todays" or "today's";

    /// <summary>
    /// Uses the same rules as CanParseDateToken but produces the value, resolving today words
    /// through _utcToday.
    /// </summary>
    private bool TryResolveDate(string raw, out DateOnly date)
    {
        if (IsTodayToken(raw))
        {
            date = _utcToday();
            return true;
        }

        return DateOnly.TryParseExact(
            raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Tries a literal date first, then a named holiday. A holiday resolves to this year's
    /// occurrence, or next year's once it has passed. Today itself counts as not passed because the
    /// comparison is strict.
    /// </summary>
    private bool TryResolveDateOrCalendarName(string raw, out DateOnly date)
    {
        if (TryResolveDate(raw, out date))
            return true;
        if (!TryFixedCalendarMonthDay(raw, out int m, out int d))
        {
            date = default;
            return false;
        }

        DateOnly today = _utcToday();
        try
        {
            date = new DateOnly(today.Year, m, d);
        }
        catch (ArgumentOutOfRangeException)
        {
            date = default;
            return false;
        }

        if (date < today)
        {
            try
            {
                // Moving to the next year throws at DateOnly's maximum year. The catch turns that
                // into a failed resolution.
                date = new DateOnly(today.Year + 1, m, d);
            }
            catch (ArgumentOutOfRangeException)
            {
                date = default;
                return false;
            }
        }

        return true;
    }

    private static bool CanParseDateOrCalendarName(string raw)
    {
        if (CanParseDateToken(raw))
            return true;
        return TryFixedCalendarMonthDay(raw, out _, out _);
    }

    /// <summary>
    /// Normalises by lowercasing and dropping apostrophes and periods, then strips any trailing "
    /// day" words. For example, "New Year's Day" becomes "new years day", then "new years", which
    /// maps to January 1. "independence" alone is accepted only when a " day" suffix was removed.
    /// </summary>
    private static bool TryFixedCalendarMonthDay(string raw, out int month, out int day)
    {
        month = 0;
        day = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        string lc = raw.Trim().ToLowerInvariant()
            .Replace("'", "", StringComparison.Ordinal)
            .Replace(".", "", StringComparison.Ordinal);
        bool hadDaySuffix = false;
        while (lc.EndsWith(" day", StringComparison.Ordinal))
        {
            hadDaySuffix = true;
            lc = lc.Substring(0, lc.Length - 4).TrimEnd();
        }

        return lc switch
        {
            "christmas" or "xmas" => SetMd(12, 25, out month, out day),
            "new years" or "new year" or "newyears" => SetMd(1, 1, out month, out day),
            "halloween" => SetMd(10, 31, out month, out day),
            "valentine" or "valentines" => SetMd(2, 14, out month, out day),
            "july 4th" or "july 4" or "4th of july" => SetMd(7, 4, out month, out day),
            "independence" when hadDaySuffix => SetMd(7, 4, out month, out day),
            _ => false,
        };
    }

    private static bool SetMd(int m, int d, out int month, out int day)
    {
        month = m;
        day = d;
        return true;
    }

    /// <summary>
    /// Matches TryResolveDate's acceptance rules without needing an instance or a clock.
    /// </summary>
    private static bool CanParseDateToken(string raw)
    {
        if (IsTodayToken(raw))
            return true;
        return DateOnly.TryParseExact(
            raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);
    }
}
