namespace Brabevex.Engine.Substrate;

/// <summary>Dry-run promotion tally over one algebra store — counts only, no I/O or behavior change.</summary>
/// <param name="CorpusLabel">Manifest corpus name, e.g. <c>kxen_cond_v1</c>.</param>
/// <param name="Scored">How many edges were scored.</param>
/// <param name="Promote">Count under <see cref="PromotionVerdict.Promote"/>.</param>
/// <param name="Hold">Count under <see cref="PromotionVerdict.Hold"/>.</param>
/// <param name="Reject">Count under <see cref="PromotionVerdict.Reject"/>.</param>
public readonly record struct PromotionDryRunReport(
    string CorpusLabel,
    int Scored,
    int Promote,
    int Hold,
    int Reject)
{
    /// <summary>Single-line summary for CLI lines and <c>Assert.Fail</c> messages.</summary>
    public string FormatSummary()
        => "corpus=" + CorpusLabel
           + " scored=" + Scored.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + " promote=" + Promote.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + " hold=" + Hold.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + " reject=" + Reject.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Scores every edge in one store through <see cref="PromotionQuality"/> and tallies verdicts.
/// </summary>
public static class PromotionDryRun
{
    /// <summary>Scores a persisted grammar store; support comes from strengths when present, else 1 when the record has provenance.</summary>
    public static PromotionDryRunReport ScoreStore(
        GrammarTriples.Store grammar,
        Vocab.Vocab vocab,
        Language.ILanguage lang,
        string corpusLabel,
        FactStrengthStore? strengths = null)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        // Only the grammar store is checked here; the remaining arguments are validated by
        // ScoreRecords, so the store path and the record path share one set of rules.
        return ScoreRecords(grammar.Records, vocab, lang, corpusLabel, strengths);
    }

    /// <summary>Scores raw records (unit-test path — no files).</summary>
    public static PromotionDryRunReport ScoreRecords(
        IReadOnlyList<GrammarTriples.Record> records,
        Vocab.Vocab vocab,
        Language.ILanguage lang,
        string corpusLabel,
        FactStrengthStore? strengths = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);
        // An empty label is refused, so every report names a corpus and FormatSummary never prints
        // a bare "corpus=".
        ArgumentException.ThrowIfNullOrEmpty(corpusLabel);

        int promote = 0;
        int hold = 0;
        int reject = 0;
        for (int i = 0; i < records.Count; i++)
        {
            GrammarTriples.Record record = records[i];
            // Support is resolved per record, so one store can mix strength-backed counts with the
            // provenance fallback.
            int support = ResolveSupport(record, strengths, lang);
            PromotionVerdict verdict = PromotionQuality.Score(record, support, vocab, lang);
            switch (verdict)
            {
                case PromotionVerdict.Promote:
                    promote++;
                    break;
                case PromotionVerdict.Hold:
                    hold++;
                    break;
                // Any verdict other than Promote or Hold counts as a reject, so Promote + Hold +
                // Reject always equals Scored.
                default:
                    reject++;
                    break;
            }
        }

        return new PromotionDryRunReport(corpusLabel, records.Count, promote, hold, reject);
    }

    private static int ResolveSupport(GrammarTriples.Record record, FactStrengthStore? strengths, Language.ILanguage lang)
    {
        if (strengths is not null)
        {
            // The strength key is built through the language, so the same record can map to
            // different keys under different languages.
            string key = GrammarTriples.FactEdgeKey.Of(lang, record);
            int count = strengths.Sources(key);
            // A zero count falls through rather than returning, so a record missing from the
            // strength store still gets provenance credit.
            if (count > 0)
            {
                return count;
            }
        }

        // Provenance alone counts as one source, which is enough for Promote only when that source
        // kind meets the Trusted reliability floor.
        return record.Provenance is null ? 0 : 1;
    }
}
