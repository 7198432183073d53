using System;
using System.Collections.Generic;
using System.Globalization;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The read of a WEEKDAY-COUNT question — "How many Sundays are in 2018?" — into the two values the
/// count needs: the weekday INDEX (its position in the language's own <see cref="ILanguage.WeekdayNamesFull"/>)
/// and the YEAR (the numeral in the "in" scope). Every weekday name the language carries resolves; there is
/// no closed list here.
///
/// <para>Every declining condition is declined (not wrong): fewer than 4 tokens, a counted noun that is no
/// weekday, no "in" scope, a scope that is not a numeral, or a year outside 1–9999.</para>
/// </summary>
public sealed record WeekdayCountQuery(int WeekdayIndex, string WeekdayName, int Year)
{
    // The year scope: "in 2018".
    private static readonly HashSet<string> In = new(StringComparer.Ordinal) { "in" };

    /// <summary>
    /// Read a WEEKDAY-COUNT question, or <see langword="null"/> — 4 tokens minimum: a counted weekday,
    /// a scope, and a NUMERIC year to count in.
    /// </summary>
    public static WeekdayCountQuery Read(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        IReadOnlyList<string> weekdays = lang.WeekdayNamesFull;
        // A language with no weekday names cannot resolve any counted noun, so parsing is skipped.
        if (weekdays.Count == 0) return null;

        IReadOnlyList<string> words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        // Four tokens is the floor: for example "how many Sundays in 2018" has five.
        if (words.Count < 4) return null;

        var tree = new DependencyTree(DependencyPipeline.Parse(words));

        // The counted noun's surface, such as "Sundays", is matched against the language's own
        // list, so the returned index follows that list's order.
        if (HowManyAsk.Counted(tree) is not int before || WeekdayOf(weekdays, tree.Surface(before)) is not int weekdayIndex) return null;

        // The scope's own token must be a NUM that parses as a year in 1–9999.
        if (HowManyAsk.CasedScope(tree, before, In) is not int yearAt
            || tree.Upos(yearAt) != "NUM" || !int.TryParse(tree.Surface(yearAt), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || year < 1 || year > 9999)
            return null;

        // The name is taken from the language list, not the question, so "sundays" is reported
        // with the list's own spelling.
        return new WeekdayCountQuery(weekdayIndex, weekdays[weekdayIndex], year);
    }

    /// <summary>Resolve the counted-noun surface against the weekday enumeration, ignoring case; a bare
    /// plural (trailing <c>s</c> stripped, one level — "Sundays"→"Sunday") is the usual shape of "how many".</summary>
    private static int? WeekdayOf(IReadOnlyList<string> weekdays, string surface)
    {
        // Only one trailing lowercase "s" is stripped, and an unstripped surface is tried as is,
        // so a name that itself ends in "s" can fail to match.
        var core = surface.EndsWith('s') ? surface[..^1] : surface;
        for (int i = 0; i < weekdays.Count; i++)
            if (string.Equals(weekdays[i], core, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }
}
