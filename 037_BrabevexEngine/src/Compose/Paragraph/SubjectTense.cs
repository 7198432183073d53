using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>The per-subject tense PROJECTION: the bank-subset select reads the subject's row tense — no grammar law.</summary>
internal static class SubjectTense
{
    /// <summary>Project a subject's tense from ITS own gram rows: past when the subject has more past-tense facts than non-past ones.</summary>
    /// <param name="store">The grammar-triple store.</param>
    /// <param name="subjectKeys">The bounty-entity key plus its content-word head.</param>
    /// <returns>Past when past facts outnumber non-past ones, present when non-past facts outnumber past ones, otherwise tenseless.</returns>
    public static Tense FromFacts(Substrate.GrammarTriples.Store store, IEnumerable<string> subjectKeys)
    {
        long past = 0, nonPast = 0;
        // A row reachable through both its key and its surface, or through two keys, is counted
        // once, so overlapping keys cannot tip the vote.
        var seen = new HashSet<Substrate.GrammarTriples.Record>();
        foreach (string key in subjectKeys)
        {
            foreach (Substrate.GrammarTriples.Record row in store.Query(key))
            {
                if (seen.Add(row))
                {
                    // Rows of any other FactTense are counted in neither total and cannot affect
                    // the vote.
                    if (row.Tense == FactTense.Past)
                    {
                        past++;
                    }
                    else if (row.Tense == FactTense.NonPast)
                    {
                        nonPast++;
                    }
                }
            }

            foreach (Substrate.GrammarTriples.Record row in store.QueryBySurface(key))
            {
                if (seen.Add(row))
                {
                    if (row.Tense == FactTense.Past)
                    {
                        past++;
                    }
                    else if (row.Tense == FactTense.NonPast)
                    {
                        nonPast++;
                    }
                }
            }
        }

        // A tie, including zero rows for every key, yields Tenseless; e.g. three past and three
        // non-past rows give no tense.
        return past > nonPast ? Tense.Past : nonPast > past ? Tense.Present : Tense.Tenseless;
    }
}
