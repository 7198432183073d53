using System.Globalization;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// The span OVER which a person is recorded active — the earliest and the latest year among
/// their event predications, when they differ. Stronger than <c>Timeline</c>'s sequence: it is
/// about the whole record's reach, and it is quoted nowhere else.
/// Nothing is generated: both years are the graph's own.
/// <para>Computed at the act, not from the other sentences' facts: the span is not a fact any
/// sentence predicates, so reading the facts would silently drop it (the exact hole an
/// attribute-coverage guard exists to close).</para>
/// </summary>
public sealed class TemporalSpanMove : IInsightMove, ICompositionMove
{
    public string Name => "insight-span";

    /// <summary>
    /// A span over this many years is taken as a VOLUME-generator artifact: recorded human
    /// activity spans a lifetime, never centuries.
    /// </summary>
    private const uint MaxHumanActivitySpanYears = 100;

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        SortedSet<uint> years = [];
        foreach (Record r in InsightHelpers.SubjectRecords(ctx))
        {
            if (r.Relation is TripleRelation.DidIntrans or TripleRelation.Did)
            {
                uint y = ParagraphHelpers.RecordYearKey(r);
                // Keeps only plausible calendar years; any other key value (for instance zero from
                // an undated record) is ignored.
                if (y is >= 1000 and <= 2100)
                {
                    years.Add(y);
                }
            }
        }

        if (years.Count < 2)
        {
            return;
        }

        uint first = years.Min;
        uint last = years.Max;
        // Kept although the sorted set with two members already guarantees a larger max; an equal
        // pair yields no span.
        if (last <= first)
        {
            return;
        }

        // A SPAN is a lifetime's arc, so only a person has one. For anything else the earliest
        // record can belong to a DIFFERENT entity, and the span would be an attributed fact that
        // is not even true of one individual.
        const string requireKind = "person";
        // Checked after the cheap year scan because the kind lookup reads the store.
        if (CategoryQuality.SubjectKindOf(
            new CategoryQuality.Context(ctx.Compose.Store, ctx.Compose.Vocab, ctx.Compose.Language, null),
            ctx.Subject) != requireKind)
        {
            return;
        }

        // ... and a plausible lifetime is bounded: a wider span is the volume generator's randomly
        // placed years, not one person's career.
        if (last - first > MaxHumanActivitySpanYears)
        {
            return;
        }

        string verb = InsightHelpers.SubjectIsPast(ctx) ? "spanned" : "spans";
        string sentence = $"Taken together, {InsightHelpers.Title(ctx.Subject)}'s " +
                          $"recorded activity {verb} {first} to {last}.";
        state.AddInsight(Name, sentence, [
            new InsightOperand("year", first.ToString(CultureInfo.InvariantCulture)),
            new InsightOperand("year", last.ToString(CultureInfo.InvariantCulture)),
        ]);
    }
}
