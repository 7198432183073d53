using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Chat;
using Brabevex.Engine.Reason.IntentIr;
using static Brabevex.Engine.Reason.IntentIr.IntentTask;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// Inventory counting: counts items of the asked category from the speaker's own asserted
/// possessions. Detection runs through the same <see cref="IntentIrBuilder"/> Count task any
/// other dispatch uses; membership of each item is resolved by <see cref="KindMembership"/>.
/// </summary>
public static class CountStage
{
    /// <summary>
    /// Answers a "how many …" question from the speaker's stated possessions. An item whose
    /// membership in the asked category is unknown gets one research attempt through
    /// <paramref name="researcher"/> before it is resolved again.
    /// Returns <c>null</c> when no count was asked, the inventory is empty, nothing counted
    /// while some item stayed unknown, or nothing counted and no item had a numeric count.
    /// </summary>
    public static string? Try(
        Pipeline.KindOfStage.Context kindCtx,
        IAutoResearcher? researcher,
        Session session,
        ILanguage lang,
        string prompt,
        Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(kindCtx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);
        // Returns null when no Count task with a non-empty noun is found, in the whole prompt or
        // in its last "how many" span.
        if (!TryResolveCountAsk(kindCtx, lang, prompt, out var askedNoun, out var frameVerb))
            return null;
        // The asked noun arrives pluralized for rendering; membership tests use the singular form,
        // e.g. "bills" becomes "bill".
        var category = lang.SingularizeNoun(askedNoun);
        var inventory = LoadInventory(session, frameVerb, lang);
        if (inventory.Count == 0)
            return null;
        // Each item's singular noun is tested against the category; the aggregator splits items
        // into counted and unknown by the true, false or null result.
        var counted = CountingAggregator.Aggregate(
            inventory,
            noun =>
            {
                var singular = lang.SingularizeNoun(noun);
                var member = KindMembership.Resolve(kindCtx, singular, category);
                // Research runs at most once per item, and only when membership is unknown; a
                // false result is never re-researched.
                if (member is null && researcher is not null)
                {
                    researcher.Research(singular, "how many " + category, tracer);
                    member = KindMembership.Resolve(kindCtx, singular, category);
                }
                return member;
            });
        // A zero total with unresolved items would read as a confident "You have 0", so the stage
        // declines instead.
        if (counted.Counted.Count == 0 && counted.Unknown.Count > 0)
            return null;
        if (counted.Counted.Count == 0)
        {
            // When nothing matched and every row lacked a count, a zero answer has no basis, so
            // the stage declines.
            var allNoNumeric = inventory.All(i => i.Count is null);
            if (allNoNumeric)
                return null;
        }
        // The trace format is read by trace consumers; keep the "stage 1.6 hit" text stable.
        tracer.Record(TraceKind.Think, $"stage 1.6 hit (count {counted.Total} {category})");
        return Render(askedNoun, counted, inventory, frameVerb);
    }

    private static bool TryResolveCountAsk(Pipeline.KindOfStage.Context kindCtx, ILanguage lang, string prompt,
        out string askedNoun, out string frameVerb)
    {
        askedNoun = "";
        // frameVerb is only meaningful when the method returns true.
        frameVerb = null!;

        // The builder context is built once so both detection attempts parse under the same
        // vocabulary.
        var buildCtx = new IntentIrBuilder.Context(lang, kindCtx.Vocab, kindCtx.Compounds, kindCtx.Entities, kindCtx.NgramOracle);
        bool KnownWord(string w) => kindCtx.Vocab.TryGetId(w, out _);
        if (TryCountFromPrompt(buildCtx, KnownWord, lang, prompt, out askedNoun, out frameVerb))
            return true;

        // English count frames often trail with an aside ("… since I last mentioned …"). The
        // normal detection window is one sentence; retry on the final "How many …" span so the
        // possession question is seen intact ("How many bills do I own since…").
        if (TryLastHowManySpan(lang, prompt, out var howManySpan)
            && !string.Equals(howManySpan, prompt.Trim(), StringComparison.Ordinal))
        {
            // Only reached when the span differs from the whole trimmed prompt, so the same text
            // is never parsed twice.
            return TryCountFromPrompt(buildCtx, KnownWord, lang, howManySpan, out askedNoun, out frameVerb);
        }
        return false;
    }

    /// <summary>
    /// Build IR for <paramref name="prompt"/> and read a <see cref="CountTask"/> (single or
    /// conjoined).
    /// </summary>
    private static bool TryCountFromPrompt(
        IntentIrBuilder.Context buildCtx,
        Func<string, bool> known,
        ILanguage lang,
        string prompt,
        out string askedNoun,
        out string frameVerb)
    {
        askedNoun = "";
        frameVerb = null!;
        var irTask = IntentIrBuilder.Build(buildCtx, prompt, known).Task;
        // A conjoined question contributes only its first Count part; later count parts are
        // ignored.
        CountTask? count = irTask as CountTask
                           ?? (irTask as ConjoinTask)?.Parts.OfType<CountTask>().FirstOrDefault();
        if (count is not { Set: { } set } || !TryTypeAndVerb(set, out var type, out var relation))
            return false;
        // An existential "are there … have …" count asks about members of the category, not
        // about the asker's inventory.
        if (IsExistentialHowMany(prompt) && relation is not null && IsPossessionRelation(relation))
            return false;
        askedNoun = lang.PluralizeNoun(type);
        // A missing relation falls back to "are" for existential questions and to "have"
        // otherwise.
        frameVerb = relation ?? (IsExistentialHowMany(prompt) ? "are" : "have");
        return askedNoun.Length > 0;
    }

    private static bool IsPossessionRelation(string rel) =>
        rel is "have" or "has" or "had" or "having" or "own" or "owns";

    /// <summary>
    /// Picks the last-authored span containing <c>how many</c> from sentence-splitter output.
    /// </summary>
    private static bool TryLastHowManySpan(ILanguage lang, string prompt, out string span)
    {
        span = "";
        var pieces = IntentIrBuilder.SentencePieces(lang, prompt);
        for (var i = pieces.Count - 1; i >= 0; i--)
        {
            // Pieces are scanned from last to first, so the latest "how many" question wins when
            // several appear.
            if (pieces[i].Contains("how many", StringComparison.OrdinalIgnoreCase))
            {
                span = pieces[i];
                return true;
            }
        }
        // Fallback: the tail of the prompt from its last "how many".
        var idx = prompt.LastIndexOf("how many", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;
        span = prompt[idx..];
        return true;
    }

    /// <summary>
    /// The inner category + inventory verb from a count task's set tree: an
    /// <c>OfTypeSet</c> leaf gives the type; a filter gives the relation verb.
    /// </summary>
    private static bool TryTypeAndVerb(SetExpr set, out string type, out string? relation)
    {
        type = ""; relation = null;
        if (set is OfTypeSet ofType)
        {
            type = ofType.Type;
            return type.Length > 0;
        }
        if (set is FilterSet filter)
        {
            relation = filter.Relation;
            // Nested filters recurse down to the OfTypeSet leaf; only the outermost relation is
            // kept, and inner ones are discarded.
            return TryTypeAndVerb(filter.Source, out type, out _);
        }
        return false;
    }

    private static bool IsExistentialHowMany(string prompt)
    {
        // Plain substring test, so "is there" inside a longer phrase also counts as existential.
        var lower = prompt.ToLowerInvariant();
        return lower.Contains("are there", StringComparison.Ordinal)
               || lower.Contains("is there", StringComparison.Ordinal);
    }

    /// <summary>
    /// Main inventory for counting: the speaker's statements under the normalized frame verb,
    /// falling back to "have" rows when a non-possession verb found nothing.
    /// </summary>
    private static List<QItem> LoadInventory(Session session, string frameVerb, ILanguage lang)
    {
        var verb = NormalizeInventoryVerb(frameVerb);
        var ans = Possessions(session, verb, lang);
        if (ans.Count > 0) return ans;
        // A specific verb such as "collect" that finds no rows retries with the possession set; a
        // possession verb that found nothing returns the empty list.
        if (!IsPossessionVerb(verb))
            return Possessions(session, "have", lang);
        return ans;
    }

    /// <summary>
    /// Collapses copular and inflected "have" frames to the inventory verb "have"; any other
    /// verb passes through lowercased.
    /// </summary>
    private static string NormalizeInventoryVerb(string? frameVerb)
    {
        // Null or blank verbs mean possession.
        if (string.IsNullOrWhiteSpace(frameVerb)) return "have";
        var v = frameVerb.Trim().ToLowerInvariant();
        // Copular "are there … have" is still possession; treat these as inventory asks, not
        // copular identity.
        if (v is "are" or "was" or "is" or "be" or "were" or "been" or "being"
            or "exist" or "exists" or "existed")
            return "have";
        if (v is "has" or "had" or "having")
            return "have";
        return v;
    }

    private static bool IsPossessionVerb(string verb) =>
        verb is "have" or "owns" or "hold" or "has" or "had" or "own" or "having" or "holds";

    /// <summary>
    /// Stored facts may spell possession as have/own/hold or omit the verb (default have);
    /// <c>How many bills do I have?</c> must count rows stated as "I own bill".
    /// </summary>
    private static bool VerbMatchesInventory(string? factVerb, string inventoryVerb)
    {
        if (string.IsNullOrWhiteSpace(factVerb))
            return string.Equals(inventoryVerb, "have", StringComparison.OrdinalIgnoreCase);
        var a = factVerb.Trim().ToLowerInvariant();
        var b = inventoryVerb.Trim().ToLowerInvariant();
        if (string.Equals(a, b, StringComparison.Ordinal)) return true;
        // Any two possession spellings match, so "own" facts answer a "have" question.
        if (IsPossessionVerb(a) && IsPossessionVerb(b)) return true;
        return false;
    }

    /// <summary>
    /// Inventory rows without a numeral default to count 1 when their head word is singular
    /// (<c>furry mammal</c>); plural head words (<c>animals</c>) stay uncounted.
    /// </summary>
    internal static double? CountForUncountedItem(string noun, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(language);
        var head = language.HeadWordOf(noun).Trim();
        // An empty head word is treated as a singular item and counts as 1.
        if (head.Length == 0) return 1d;
        var lower = head.ToLowerInvariant();
        // A head word that changes when singularized is plural, e.g. "animals" becomes "animal",
        // so its quantity is unknown and returns null.
        if (!string.Equals(language.SingularizeNoun(lower), lower, StringComparison.Ordinal))
            return null;
        return 1d;
    }

    private static List<QItem> Possessions(Session session, string verb, ILanguage lang)
    {
        var items = new List<QItem>();
        foreach (var f in session.Facts)
        {
            if (f.Intent != Intent.Fact || f.Object is null) continue;
            if (!VerbMatchesInventory(f.Verb, verb)) continue;
            var noun = f.Object;
            double? count = null;
            foreach (var m in f.Modifiers)
            {
                // The first modifier that parses as a number wins, using the invariant culture so
                // "2.5" does not depend on the user's locale.
                if (double.TryParse(m, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                {
                    count = n;
                    break;
                }
            }

            // A leading quantity in the object text, such as "3 bills", is used only when no
            // modifier gave a count; the noun then loses the number.
            if (count is null && ChatIntake.TryPeelLeadingQuantity(f.Object, out var numTok, out var rest)
                              && double.TryParse(numTok, NumberStyles.Float, CultureInfo.InvariantCulture, out var peeled))
            {
                count = peeled;
                noun = rest;
            }

            // An uncounted "many …" row gives no usable count; skip it.
            if (count is null
                && noun.StartsWith("many ", StringComparison.OrdinalIgnoreCase))
                continue;

            // Rows keep a null count when the head word is plural; the aggregator decides how
            // those rows are handled.
            items.Add(new QItem(noun, count ?? CountForUncountedItem(noun, lang)));
        }

        return items;
    }

    private static string Render(
        string askedNoun, CountResult result, IReadOnlyList<QItem> inventory, string frameVerb)
    {
        // The "0" format rounds fractional totals to whole numbers, e.g. 2.5 shows as "3" under
        // the invariant culture's midpoint rounding.
        var total = result.Total.ToString("0", CultureInfo.InvariantCulture);
        // Breakdown follows inventory order and lists each counted row, so duplicate nouns appear
        // once per row.
        var breakdown = inventory
            .Where(it => result.Counted.Contains(it.Noun))
            .Select(it => $"{(it.Count ?? 0).ToString("0", CultureInfo.InvariantCulture)} {it.Noun}")
            .ToList();
        var tail = breakdown.Count > 0 ? " — " + string.Join(", ", breakdown) : string.Empty;
        var unknownNote = result.Unknown.Count > 0
            ? " (I couldn't tell whether " + string.Join(", ", result.Unknown) + " count.)"
            : string.Empty;
        // Only existential frame verbs give "There is/are"; possession frames, which includes
        // "have", always render as "You have".
        var subject = IsExistentialQuestionVerb(frameVerb)
            ? result.Total == 1
                ? "There is " + total + " " + askedNoun
                : "There are " + total + " " + askedNoun
            : "You have " + total + " " + askedNoun;
        return subject + tail + "." + unknownNote;
    }

    private static bool IsExistentialQuestionVerb(string? frameVerb)
    {
        if (string.IsNullOrWhiteSpace(frameVerb)) return false;
        var v = frameVerb.Trim().ToLowerInvariant();
        return v is "are" or "was" or "is" or "be" or "were"
            or "exist" or "exists" or "existed";
    }
}
