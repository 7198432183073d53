using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// Everything the lenses read off one record. These are cheap pre-derived stats: each is a lookup or a short
/// arithmetic pass per record.
/// <para>
/// <see cref="Materialize(BrainstormContext, Record)"/> fills only the per-record slots.
/// <see cref="MaterializeAll"/> also runs the passes that need the whole set. These are object-set minority and
/// contradiction, and cross-source repetition: each edge is counted once per distinct source, and a larger
/// persisted per-edge source tally wins over the batch count.
/// </para>
/// </summary>
public sealed record LensSignals(
    TripleRelation Relation,
    bool VerbCausal,
    bool Negated,
    OpClass SubjClass,
    OpClass ObjClass,
    string Modifiers,
    double Strength,
    FactClass FactClass,
    byte Reliability,
    SourceClass SourceClass,
    ulong Recency,
    int ObjQuality,
    bool ExplicitDenial,
    bool IsMinorityObject,
    bool ContradictsInSet,
    uint SentenceIdx,
    bool InLead,
    float ArticleQuality,
    int SourceDiversity = 1,
    SubordKind Subord = SubordKind.None,
    double ObjectCentrality = 0.0,
    int EventYear = 0,
    bool HasQuantity = false,
    Quantity? Quantity = null,
    int EventMonth = 0,
    int EventDay = 0,
    bool RiskContent = false,
    bool IncentiveContent = false,
    bool OriginContent = false)
{
    /// <summary>The source kind assumed for a record without provenance.</summary>
    public const SourceKind NullProvenanceKind = SourceKind.Wikipedia;

    /// <summary>
    /// Dates pack into one sortable number, so January 15, 1867 becomes 18670115 and a bare 1867
    /// becomes 18670000, sorting before any dated day that year; no year gives 0.
    /// </summary>
    public long EventOrdinal =>
        EventYear == 0 ? 0L : EventYear * 10000L + EventMonth * 100 + EventDay;

    public static LensSignals Materialize(BrainstormContext ctx, Record r)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(r);

        // Missing provenance reads as the assumed kind, so reliability and source class still get
        // a value while recency falls back to 0.
        var kind = r.Provenance?.Kind ?? NullProvenanceKind;
        var quantity = LeadQuantity(ctx.Language, r);
        var (year, month, day) = ParseDate(ctx.Language, r.ModifiersJoined);
        return new LensSignals(
            Relation: r.Relation,
            VerbCausal: ctx.Language.IsCausalVerb(r.Verb),
            Negated: r.Relation == TripleRelation.NotIsA,
            SubjClass: HeadClass(ctx.Vocab, r.Subj.Surface),
            ObjClass: r.Obj is { } obj ? HeadClass(ctx.Vocab, obj.Surface) : OpClass.Unknown,
            Modifiers: r.ModifiersJoined,
            Strength: ctx.FactStrengths.Strength(EdgeKey(ctx.Language, r), ctx.NowUnix),
            FactClass: FactClassifier.Classify(kind, r.Relation, HeadClass(ctx.Vocab, r.Subj.Surface), r.Verb, ctx.Language),
            Reliability: kind.Reliability(),
            SourceClass: kind.PrivacyClass(),
            Recency: r.Provenance?.FetchedAt ?? 0UL,
            ObjQuality: ClaimQuality.RecordObjQuality(r, ctx.Vocab, ctx.Language),
            // The set-wide fields start neutral; the batch pass is the one place that writes them.
            ExplicitDenial: r.Relation == TripleRelation.NotIsA,
            IsMinorityObject: false,
            ContradictsInSet: false,
            // Sentence 0 is the article's opening sentence.
            SentenceIdx: r.SentenceIdx,
            InLead: r.SentenceIdx == 0,
            ArticleQuality: ctx.Articles.Get(r.ArticleId)?.Quality ?? 0f,
            // A lone record is one witness until the source count says otherwise.
            SourceDiversity: 1,
            // The token carries the subordinator; the language owns the classification.
            Subord: ctx.Language.ClassifySubordinator(r.SubordIntroducer),
            // 0.0 until the batch pass computes it.
            ObjectCentrality: 0.0,
            // Gated on an extracted quantity existing.
            HasQuantity: quantity is not null,
            Quantity: quantity,
            EventYear: year,
            EventMonth: month,
            EventDay: day,
            RiskContent: StatesConcern(ctx, r),
            IncentiveContent: StatesIncentive(ctx, r),
            OriginContent: ctx.Language.IsHistoricalOriginVerb(r.Verb));
    }

    public static IReadOnlyList<LensSignals> MaterializeAll(BrainstormContext ctx, IReadOnlyList<Record> records)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(records);

        // Per-record slots are filled first because the slot pass below reads each record's
        // Strength.
        var signals = new LensSignals[records.Count];
        for (var i = 0; i < records.Count; i++)
            signals[i] = Materialize(ctx, records[i]);

        // Object-set minority / contradiction, per slot (subject, relation, verb). The dominant object is the one
        // with the strongest record, ties broken by the larger number of records stating it.
        var slots = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var selfDenied = new HashSet<string>(StringComparer.Ordinal);
        var pairCount = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < records.Count; i++)
        {
            var r = records[i];
            var key = SlotKey(r);
            if (!slots.TryGetValue(key, out var slot))
            {
                slot = [];
                slots[key] = slot;
            }

            slot.Add(i);
            pairCount[SubjObjKey(r)] = pairCount.GetValueOrDefault(SubjObjKey(r)) + 1;
            // Denials are keyed by subject and object alone, so a denial contradicts the matching
            // classification whatever its verb.
            if (r.Relation == TripleRelation.NotIsA)
                selfDenied.Add(SubjObjKey(r));
        }

        foreach (var (_, slot) in slots)
        {
            var objects = new HashSet<string>(StringComparer.Ordinal);
            foreach (var i in slot)
                objects.Add(ObjLower(records[i]));
            // A slot whose records all name one object has no minority and no contradiction; its
            // signals keep the neutral values from Materialize.
            if (objects.Count < 2)
                continue;

            string? dominant = null;
            // Negative infinity lets the first object always win the opening comparison, so
            // dominant is never null once a slot has two or more objects.
            var best = (Strength: double.NegativeInfinity, Quality: 0);
            var voice = new Dictionary<string, (double Best, int Quality)>(StringComparer.Ordinal);
            foreach (var i in slot)
            {
                var obj = ObjLower(records[i]);
                voice.TryGetValue(obj, out var v);
                // Per object: its strongest record's strength and its record count.
                voice[obj] = (Math.Max(v.Best, signals[i].Strength), v.Quality + 1);
            }

            foreach (var (obj, (strength, quality)) in voice)
            {
                // Strength decides first and record count only breaks exact ties: objects at (0.8,
                // 1) and (0.6, 4) leave the 0.8 object dominant.
                if (strength > best.Strength || (strength == best.Strength && quality > best.Quality))
                {
                    dominant = obj;
                    best = (strength, quality);
                }
            }

            // Every record in a slot shares subject, relation and verb, so the first record stands
            // for the slot when deciding if the predicate admits only one object.
            var contradicts = ctx.Language.IsFunctionalPredicate(records[slot[0]].Relation,
                FunctionalContradiction.PredicateCue(records[slot[0]]));
            foreach (var i in slot)
            {
                // Every record whose object differs from the dominant one is minority, so with
                // three objects two of them are marked.
                var isMinority = ObjLower(records[i]) != dominant;
                signals[i] = signals[i] with { IsMinorityObject = isMinority, ContradictsInSet = contradicts };
            }
        }

        // A classification whose subject/object pair is denied elsewhere in the set contradicts it.
        for (var i = 0; i < records.Count; i++)
        {
            var r = records[i];
            // A denial marks itself as contradicting too when it shares its subject/object pair
            // with any other record, since the set of denied pairs includes its own.
            if ((r.Relation == TripleRelation.IsA || (r.Relation == TripleRelation.NotIsA && pairCount[SubjObjKey(r)] > 1)) && selfDenied.Contains(SubjObjKey(r)))
                signals[i] = signals[i] with { ContradictsInSet = true };
        }

        // Cross-source repetition: the distinct sources stating each edge in this batch, never below the
        // persisted per-edge source tally.
        var edgeSources = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        for (var i = 0; i < records.Count; i++)
        {
            var witness = EdgeKey(ctx.Language, records[i]);
            if (!edgeSources.TryGetValue(witness, out var seen))
            {
                seen = new HashSet<string>(StringComparer.Ordinal);
                edgeSources[witness] = seen;
            }

            // Records from the same source collapse in the set, so three sentences of one article
            // stating an edge still count as one witness.
            seen.Add(SourceId(ctx, records[i]));
        }

        for (var i = 0; i < records.Count; i++)
        {
            var edge = EdgeKey(ctx.Language, records[i]);
            var span = edgeSources[edge].Count;
            // The persisted tally can only raise the count: an edge seen in one article here but
            // in five sources on disk reports 5, and one seen in three batch sources with a tally
            // of 1 reports 3.
            var disk = ctx.FactStrengths.Sources(edge);
            signals[i] = signals[i] with { SourceDiversity = Math.Max(disk, span) };
        }

        // Object centrality: how many distinct bigram neighbours each object head has, normalized to the
        // batch maximum.
        var objCount = new Dictionary<uint, HashSet<uint>>();
        for (var i = 0; i < records.Count; i++)
        {
            // Objects the vocabulary does not know get no head id and keep centrality 0.0.
            if (ObjHeadId(ctx, records[i]) is { } head)
                objCount.TryAdd(head, []);
        }

        if (objCount.Count > 0)
        {
            // Every bigram in the context is scanned once; only ends that are object heads of this
            // batch gather neighbours, and each neighbour counts once per head.
            foreach (var (a, b) in ctx.Ngrams.Bigrams.Keys)
            {
                if (objCount.TryGetValue(a, out var na))
                    na.Add(b);
                if (objCount.TryGetValue(b, out var nb))
                    nb.Add(a);
            }

            var maxCount = 0;
            foreach (var set in objCount.Values)
                maxCount = Math.Max(maxCount, set.Count);
            // When no object head has a neighbour the division is skipped and centrality stays 0.0
            // for every record.
            if (maxCount > 0)
            {
                for (var i = 0; i < records.Count; i++)
                {
                    if (ObjHeadId(ctx, records[i]) is { } head)
                        signals[i] = signals[i] with { ObjectCentrality = (double)objCount[head].Count / maxCount };
                }
            }
        }

        return signals;
    }

    /// <summary>
    /// The record's object head id (last whitespace token, lower-cased) when the vocabulary knows the token,
    /// else null.
    /// </summary>
    private static uint? ObjHeadId(BrainstormContext ctx, Record r)
    {
        var surface = r.Obj?.Surface;
        if (string.IsNullOrWhiteSpace(surface))
            return null;
        var f = surface.Trim().ToLowerInvariant();
        var sp = f.LastIndexOf(' ');
        var head = sp < 0 ? f : f[(sp + 1)..];
        return ctx.Vocab.TryGetId(head, out var id) ? id : null;
    }

    /// <summary>
    /// The claim's witnessing source: the article's recorded source, else an id derived from the article id.
    /// </summary>
    private static string SourceId(BrainstormContext ctx, Record r)
    {
        var source = ctx.Articles.Get(r.ArticleId)?.Source;
        return string.IsNullOrWhiteSpace(source)
            ? "art:" + r.ArticleId.ToString(CultureInfo.InvariantCulture)
            : source;
    }

    private static string SlotKey(Record r) =>
        r.Subj.Surface.ToLowerInvariant() + "|" + r.Relation + "|" + r.Verb.ToLowerInvariant();

    private static string SubjObjKey(Record r) =>
        r.Subj.Surface.ToLowerInvariant() + "|" + ObjLower(r);

    private static string ObjLower(Record r) =>
        r.Obj?.Surface.ToLowerInvariant() ?? "∅";

    /// <summary>The relation identity, as computed by <see cref="FactEdgeKey"/>.</summary>
    public static string EdgeKey(ILanguage language, Record r) => FactEdgeKey.Of(language, r);

    /// <summary>
    /// The claim's lead measurement: the first <c>QuantityExtractor</c> hit over the record's modifiers plus
    /// object surface.
    /// </summary>
    private static Quantity? LeadQuantity(ILanguage language, Record r)
    {
        // Modifiers are pipe-joined, so pipes become spaces before extraction.
        var text = r.ModifiersJoined.Replace('|', ' ');
        if (r.Obj is { } obj)
            text += " " + obj.Surface;
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var found = QuantityExtractor.Extract(language, text);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// The dated moment carried in the modifiers, decomposed: the first four-digit year (1000..2999), plus a
    /// month and day when the same text carries them — a month name from <c>language.MonthNamesFull</c> and the
    /// day number written immediately before or after it (`… January 15, 1867` reads back (1867, 1, 15)).
    /// </summary>
    internal static (int Year, int Month, int Day) ParseDate(ILanguage language, string text)
    {
        var year = ParseYear(text);
        // No month or day is looked for without a year, so "January 15" alone reads back (0, 0,
        // 0).
        if (year == 0 || string.IsNullOrEmpty(text))
            return (year, 0, 0);

        string[] tokens = text.Split([' ', '|', ',', '.', ';', ':', '(', ')', '-', '/'],
                                     StringSplitOptions.RemoveEmptyEntries);
        var months = language.MonthNamesFull;
        for (var i = 0; i < tokens.Length; i++)
        {
            var month = MonthNumber(months, tokens[i]);
            if (month == 0)
                continue;

            // The day is a short decimal immediately before or after the month name (`15 January` or
            // `January 15`).
            var day = 0;
            // The token before the month is tried first, so in "3 January 5, 1867" the day is 3.
            if (i > 0)
                day = ParseDay(tokens[i - 1]);
            if (day == 0 && i + 1 < tokens.Length)
                day = ParseDay(tokens[i + 1]);

            // Only the first month name found is used; later month names in the text are ignored.
            return (year, month, day);
        }

        // Bare-year dates carry no month or day.
        return (year, 0, 0);
    }

    /// <summary>The 1-indexed position of the month name equal to <paramref name="token"/>, ignoring case, else
    /// 0: "January"/"january"/"JANUARY" agree, "Januar" does not match.</summary>
    private static int MonthNumber(IReadOnlyList<string> months, string token)
    {
        for (var m = 0; m < months.Count; m++)
        {
            if (string.Equals(months[m], token, StringComparison.OrdinalIgnoreCase))
                return m + 1;
        }

        return 0;
    }

    /// <summary>The token as a 1..31 day-of-month, else 0: plain decimal digits only
    /// (`NumberStyles.None`) — no sign, whitespace or decimal point.</summary>
    private static int ParseDay(string token)
    {
        if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var day)
            || day < 1 || day > 31)
            return 0;

        return day;
    }

    /// <summary>
    /// The first standalone four-digit year: exactly four ASCII digits bounded by non-digits or the string
    /// edges, in 1000..2999. Non-ASCII digits never form a year (<c>char.IsAsciiDigit</c>). Five or more
    /// consecutive digits are one run, never split into a year.
    /// </summary>
    internal static int ParseYear(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var run = 0;
        // One past the end, so the trailing edge of the text closes a run exactly like any interior non-digit.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && char.IsAsciiDigit(text[i]))
            {
                run++;
                continue;
            }

            // A run of N digits ending before i starts at i - N.
            if (run == 4)
            {
                var start = i - 4;
                var head = text[start];
                // Four-digit years 1000..2999 only: the first digit is 1 or 2.
                if (head is >= '1' and <= '2')
                    return int.Parse(text.AsSpan(start, 4), NumberStyles.None, CultureInfo.InvariantCulture);
            }

            run = 0;
        }

        return 0;
    }

    /// <summary>Whether the predicate or the object head is a concern term of the language.</summary>
    private static bool StatesConcern(BrainstormContext ctx, Record r) =>
        VerbOrObjectHeadMatches(ctx, r, ctx.Language.IsConcernTerm);

    /// <summary>Whether the predicate or the object head is an incentive term of the language.</summary>
    private static bool StatesIncentive(BrainstormContext ctx, Record r) =>
        VerbOrObjectHeadMatches(ctx, r, ctx.Language.IsIncentiveTerm);

    /// <summary>
    /// Whether the predicate or the object's content head satisfies the term predicate, either as written or
    /// through the head's lemma (`injuries` → `injury`).
    /// </summary>
    private static bool VerbOrObjectHeadMatches(BrainstormContext ctx, Record r, Func<string, bool> isMatch)
    {
        if (isMatch(r.Verb))
            return true;
        var surface = r.Obj?.Surface;
        if (string.IsNullOrWhiteSpace(surface))
            return false;

        var f = surface.Trim().ToLowerInvariant();
        var space = f.LastIndexOf(' ');
        var head = space < 0 ? f : f[(space + 1)..];
        if (isMatch(head))
            return true;
        // The lemma is tried only for heads the vocabulary knows and only when it is non-empty.
        return ctx.Vocab.TryGetId(head, out var id) && ctx.Vocab.Lemma(id) is { Length: > 0 } lemma && isMatch(lemma);
    }

    /// <summary>The content head of the surface is the LAST whitespace token (surfaces are head-final noun phrases).</summary>
    private static OpClass HeadClass(Vocab.Vocab vocab, string surface)
    {
        if (string.IsNullOrWhiteSpace(surface))
            return OpClass.Unknown;
        var f = surface.Trim().ToLowerInvariant();
        var space = f.LastIndexOf(' ');
        var head = space < 0 ? f : f[(space + 1)..];
        return vocab.TryGetId(head, out var id) ? vocab.Class(id) : OpClass.Unknown;
    }
}
