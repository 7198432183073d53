using System.Globalization;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Counterfactual reasoning (atop the existing causal
/// reasoning). Pearl Level 3 over the existing Grammar
/// Triple store: "if not X, what alters". Structural only, no learned
/// counterfactual model.
///
/// <para>The direct effects of the removed cause X are read once via
/// <see cref="CausalReasoner.DirectEffects"/>; per effect <c>Y</c> (capped by
/// the limit) the direct causes of Y are read via
/// <see cref="CausalReasoner.DirectCauses"/>:
/// <list type="bullet">
///   <item><description>WITH another cause <c>Z</c> (≠ X, the highest by
///   recurrence-confidence) of the same Y → "Even without &lt;X&gt;,
///   &lt;Y&gt; could still occur, since it is also caused by
///   &lt;Z&gt;."</description></item>
///   <item><description>WITHOUT another cause → "If &lt;X&gt; had not
///   occurred, &lt;Y&gt; would likely not occur either."</description></item>
/// </list>
/// Every conclusion is HEDGED — a counterfactual world is a model-dependent
/// hypothetical, not a certainty (Bounded Confidence: conditional + strictly
/// subordinate).</para>
///
/// <para>Pearl L3 counterfactual only — no <c>do(X)</c>, no propensity. Each
/// conclusion is recorded as an inference in the optional tracer.</para>
/// </summary>
public static class CounterfactualComposer
{
    /// <summary>Comprehension cap (max effect sentences).</summary>
    public const int DefaultLimit = 8;

    /// <summary>
    /// Pearl L3 counterfactual: "if not X, what alters". For each of τ's direct
    /// effects, reports as a hedged independent sentence whether another
    /// recorded cause could still bring it about. PILLAR-PLAN hard rule:
    /// <b>never iterative chained inference</b>.
    /// </summary>
    public static SubjectParagraph Compose(
        CausalReasoner.Context ctx, string subject, int limit = DefaultLimit, Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);

        var paragraph = new SubjectParagraph { Subj = subject };
        // A non-positive limit returns an empty paragraph before the store is read.
        if (limit <= 0) return paragraph;

        // τ's direct causal effects (causal-verb subgraph, forward read —
        // DirectEffects contract); empty unless the store has evidence.
        var asIs = CausalReasoner.DirectEffects(ctx, subject);
        // Nothing to reason about when the subject has no recorded effects.
        if (asIs.Count == 0) return paragraph;

        // The trimmed subject is used both in the sentence text and as the name excluded when
        // looking for alternative causes. A blank subject therefore gives an empty paragraph, even
        // though DirectEffects already ran.
        var removed = subject.Trim();
        if (removed.Length == 0) return paragraph;

        // DirectEffects is sorted by support, so the limit keeps the best-supported effects.
        foreach (var effect in asIs.Take(limit))
        {
            // Inspectable independent predicate (ShapeFirstComposer
            // proposition-independence): each altered-effect sentence stands
            // alone — no chained inference between hypotheticals (PILLAR-PLAN
            // hard rule: never iterative chained inference).
            var otherCause = CausalReasoner.DirectCauses(ctx, effect.EffectDisplay)
                .FirstOrDefault(c =>
                    !string.Equals(c.CauseDisplay, removed, StringComparison.OrdinalIgnoreCase));

            // A missing alternative cause gives the dependent-effect wording. Otherwise the
            // sentence names the surviving cause, so it never asserts removal of the effect.
            var concluded = otherCause is null
                ? $"If {removed} had not occurred, {effect.EffectDisplay} "
                    + "would likely not occur either."
                : $"Even without {removed}, {effect.EffectDisplay} could "
                    + $"still occur, since it is also caused by {otherCause.CauseDisplay}.";

            paragraph.Sentences.Add(concluded);
            paragraph.Lines.Add(new ComposedLine
            {
                Sentence = concluded,
                ArticleId = (otherCause ?? effect).RepArticleId,
                Shape = "counterfactual",
            });

            RecordAudit(tracer, removed, effect, otherCause, concluded);

            // Every iteration adds one sentence and Take already caps the loop, so this break only
            // mirrors the cap.
            if (paragraph.Sentences.Count >= limit)
                break;
        }
        return paragraph;
    }

    private static void RecordAudit(
        Tracing.Tracer? tracer,
        string removed,
        CausalReasoner.Edge effect,
        CausalReasoner.Edge? otherCause,
        string conclusion)
    {
        // Tracing is optional. Without a tracer, composition still runs but leaves no record.
        if (tracer is null) return;

        var premises = new List<string>
        {
            string.Format(CultureInfo.InvariantCulture, "counterfactual(~{0})", removed),
            string.Format(
                CultureInfo.InvariantCulture,
                "Did({0}, cause, {1})", effect.CauseDisplay, effect.EffectDisplay),
        };
        if (otherCause is not null)
        {
            premises.Add(string.Format(
                CultureInfo.InvariantCulture,
                "also Did({0}, cause, {1})", otherCause.CauseDisplay, otherCause.EffectDisplay));
        }
        var groundingStatements = new List<string>
        {
            string.Format(
                CultureInfo.InvariantCulture,
                "DirectEffects({0}) support={1}", removed, effect.Support),
        };
        // L3 counterfactual is a distinct reasoning regime — own entry kind,
        // never rides Did (Pearl depth / subject axis).
        tracer.RecordInference(new Tracing.InferenceRecord(
            Mode: Tracing.ReasoningMode.CausalCounterfactual,
            Premises: premises,
            PremiseCitations: groundingStatements,
            Conclusion: conclusion,
            RuleLabel: "Pearl L3 counterfactual — world without X via DirectEffects; hedged, not a certain world (F2 #205)"
        ));
    }
}
