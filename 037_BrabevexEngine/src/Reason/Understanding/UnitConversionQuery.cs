using System;
using System.Collections.Generic;
using System.Globalization;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The read of a UNIT-CONVERSION QUESTION — "Convert 5 feet to inches." — into the three values
/// the conversion needs: the numeric value (5), the source unit ("feet"), and the target unit ("inches").
/// No unit is enumerated here: the phrases are read off the parse.
///
/// <para>Two readings. The explicit reading is the spelled measurement plus the target unit: "convert 5 feet
/// TO inches" — the numeral a <c>nummod</c> dependent of the source noun. The implicit reading is the cross
/// question — "how many FEET are in ONE MILE" — the value defaulting to 1, the target taken from the
/// counted noun and the source from the prepositional scope (<see cref="HowManyAsk.CasedScope(DependencyTree, int,
/// ISet{string})"/>).</para>
/// </summary>
public sealed record UnitConversionQuery(double Value, string From, string To)
{
    // The prepositions that open the target clause: "to inches", "in one mile", "into meters".
    private static readonly HashSet<string> ConvertPreps = new(StringComparer.Ordinal) { "to", "in", "into" };

    /// <summary>
    /// Read a UNIT-CONVERSION question, or <see langword="null"/> when it isn't the shape. With a
    /// <c>nummod</c> number the source unit is that number's head; without one the cross reading is tried.
    /// The two unit phrases must be non-empty and distinct.
    /// </summary>
    public static UnitConversionQuery Read(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        // A question made only of whitespace or terminators splits to no words and is declined.
        IReadOnlyList<string> words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        if (words.Count == 0) return null;

        var tree = new DependencyTree(DependencyPipeline.Parse(words));

        // Index 0 means no nummod numeral was found, because tree positions start at 1.
        int number = FirstNummodNumber(tree);
        // An invariant parse with Float styles accepts "5", "2.5" or "1e3"; a numeral it cannot
        // parse, such as a spelled "five", drops to the implicit reading.
        if (number == 0 || !double.TryParse(tree.Surface(number), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return ReadImplicitOne(lang, tree);

        // The spelled measurement's head is the source unit; the target is the counted noun of a "how many",
        // else the unit in the target clause.
        int head = tree.HeadOf(number);
        // A head below 1 means the numeral has no noun above it, so there is no source unit.
        if (head < 1) return null;
        // The "how many" counted noun takes priority as the target; the preposition scope is
        // searched only when there is none, excluding the source head.
        if ((ReverseTarget(tree) ?? ForwardTarget(tree, head)) is not int to || to == head)
            return null;

        var source = tree.Phrase(head);
        var target = tree.Phrase(to);
        // Phrases are compared ordinally, so "Feet" and "feet" count as distinct units.
        return source.Length != 0 && target.Length != 0 && !string.Equals(source, target, StringComparison.Ordinal)
            ? new UnitConversionQuery(value, source, target)
            : null;
    }

    /// <summary>
    /// The cross reading "how many FEET are in ONE MILE": the counted unit is the target, the unit in the
    /// prepositional scope the source, and the value 1.
    /// </summary>
    private static UnitConversionQuery ReadImplicitOne(ILanguage lang, DependencyTree tree)
    {
        // Here the counted noun is the target and the scope is the source; for example, "how many
        // feet are in one mile" gives 1 mile to feet.
        if (ReverseTarget(tree) is not int from
            || ForwardTarget(tree, from) is not int to
            || (tree.FirstChild(to, "det") is null
                && !(tree.FirstChild(to, "nummod") is int one && lang.NumberWordValue(tree.Surface(one).ToLowerInvariant()) == 1)))   // "in ONE mile" — the determiner or numeral one makes it a COUNT question, not a descriptive use
            return null;

        var source = tree.Phrase(to);
        var target = tree.Phrase(from);
        return source.Length != 0 && target.Length != 0 && !string.Equals(source, target, StringComparison.Ordinal)
            ? new UnitConversionQuery(1, source, target)
            : null;
    }

    /// <summary>
    /// Scanning goes from 1 to Count, so the first nummod numeral in sentence order wins.
    /// </summary>
    private static int FirstNummodNumber(DependencyTree tree)
    {
        // The first NUM token attached as a nummod — the spelled measurement numeral.
        for (int i = 1; i <= tree.Count; i++)
            if (tree.Upos(i) == "NUM" && Base(tree.RelationOf(i)) == "nummod")
                return i;
        return 0;
    }

    /// <summary>The target clause, REVERSE half: the <c>how many</c> counted noun
    /// ("<c>how many FEET in one mile</c>").</summary>
    private static int? ReverseTarget(DependencyTree t) => HowManyAsk.Counted(t);

    /// <summary>The target clause, FORWARD half: the scope after the preposition —
    /// "how many feet are in <b>one mile</b>", "convert 5 feet to <b>inches</b>".</summary>
    private static int? ForwardTarget(DependencyTree t, int exclude) => HowManyAsk.CasedScope(t, exclude, ConvertPreps);

    /// <summary>"obl:in" → "obl" — the core tag before any colon.</summary>
    private static string Base(string rel) { var i = rel.IndexOf(':'); return i < 0 ? rel : rel[..i]; }
}
