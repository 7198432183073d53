using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// A THEME across the graph's own records — "a recurring theme in X's record is Y" — naming the
/// content word that recurs across the most of ONE subject's records. Generalisation, not fact.
/// Nothing is generated: Y is always a word already in the graph.
/// </summary>
public sealed class GeneralizationMove : IInsightMove, ICompositionMove
{
    public string Name => "insight-theme";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        HashSet<string> subjWords = InsightHelpers.Words(ctx.Subject);

        // Count, per content word, the number of DISTINCT records it appears in.
        Dictionary<string, int> recurrence = new(StringComparer.Ordinal);
        Dictionary<string, int> firstSeen = new(StringComparer.Ordinal); // tie-break: earliest record
        foreach (Record r in InsightHelpers.SubjectRecords(ctx))
        {
            HashSet<string> inRecord = new(StringComparer.Ordinal);
            foreach (string w in InsightHelpers.ContentWords(ctx, r.Obj?.Surface, r.ModifiersJoined))
            {
                // inRecord makes each word count at most once per record, so recurrence counts
                // records, not mentions.
                if (subjWords.Contains(w) || !InsightHelpers.IsTopicWord(ctx, w) || !inRecord.Add(w))
                {
                    continue;
                }

                recurrence.TryGetValue(w, out int c);
                recurrence[w] = c + 1;
                if (!firstSeen.ContainsKey(w))
                {
                    // The current dictionary size serves as a first-appearance index: 0 for the
                    // first word seen, 1 for the next, and so on.
                    firstSeen[w] = firstSeen.Count;
                }
            }
        }

        // The most recurring content word, recurring across at least two records.
        string? best = null;
        // Starting at 1 means a word must recur in at least two records to become best; a
        // one-record word never replaces null.
        int bestCount = 1;
        foreach ((string w, int count) in recurrence)
        {
            // Ties keep the earlier-seen word, so the theme does not depend on dictionary
            // enumeration order.
            if (count > bestCount || (count == bestCount && best is not null &&
                                      firstSeen[w] < firstSeen[best]))
            {
                best = w;
                bestCount = count;
            }
        }

        if (best is null || bestCount < 2)
        {
            return;
        }

        state.AddInsight(Name, $"A recurring theme in {InsightHelpers.Title(ctx.Subject)}'s " +
                               $"record is {best}.", new InsightOperand("theme", best));
    }
}
