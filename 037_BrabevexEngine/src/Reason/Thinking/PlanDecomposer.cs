using Brabevex.Engine.Compose;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Bridge;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Deterministic plan-decomposer — the first concrete component of the new REASON stage
/// ( Brabevex-WP-2612101115-WP-03 W5-W6). Takes an utterance and produces a <see cref="ThinkingPlan"/>:
/// an ordered list of focused sub-questions<i> </i>each backed by resolved content-entity seeds and
/// role-token qualifiers<i> </i>the executor will run in sequence to gather evidence. The
/// Synthesizer composes the reply from the per-subq observes, so the user-visible surface is a
/// paragraph stitched from sub-answers rather than a single word.
///
/// <para><b>Split heuristics, applied in order:</b></para>
/// <list type="number">
///   <item><description><b>Compound-question split.</b> <see cref="PromptSplitters.SplitCompoundQuestions"/>
///   breaks multi-clause compound questions ("Is a key a metal? Is it a good conductor?") into
///   independent sub-questions. Each clause becomes a separate <see cref="SubQuestion"/>; the
///   executor runs them in sequence and the synthesizer stitches the observes.</description></item>
///   <item><description><b>WH-coordinator split.</b> "What does a hammer cut and call?" where two
///   or more wh-words share a head verb. Each sub-question keeps the same subject but uses a
///   different wh-word as its qualifier role, so the decoder produces:
///   <c>"A hammer cuts wood. A hammer calls a mallet."</c> instead of merging the two slots
///   into a composite. Subject is resolved via the vocab + compound store; unresolved subjects
///   pass through with no entity seed.</description></item>
///   <item><description><b>Comparative split.</b> "Compare gold and copper as conductors" →
///   one comparator sub-question carrying both subjects, with qualifier tokens
///   derived from the adjective phrase ("good" + "conductor").
///   The comparator composes a passage that contrasts the two subjects on the same axis
///   without the symmetry-equality collapse that would hide the contrast.</description></item>
///   <item><description><b>Relational-attribute split.</b> "Which is heavier, a toaster or an elephant?"
///   → one sub-question carrying both subjects with the axis head-noun as qualifier.</description></item>
///   <item><description><b>Quantitative, counterfactual and causal frames.</b> Word-math shapes,
///   "what would happen if" questions and "why" questions each get their own sub-questions.</description></item>
/// </list>
///
/// <para>When no split fires the planner emits a single pass-through sub-question with no seeds
/// and no qualifiers — equivalent to the plan-less executor path, so the existing single-step
/// Observer → Synthesizer chain still works without modification.</para>
///
/// <para><b>Determinism.</b> No clock, no PRNG, no LLM. Same substrate state →
/// same plan → same observes → same paragraph. Trace records carry <c>kind=Decompose</c>.</para>
/// </summary>
public static class PlanDecomposer
{
    /// <summary>
    /// Builds the deterministic plan. Returns a <see cref="ThinkingPlan"/>
    /// (never null; a pass-through single-step plan when no split fires).
    /// </summary>
    public static ThinkingPlan PlanDecomposition(Context ctx, ILanguage language, string prompt, Tracer tracer)
    {
        // The splits below are tried in a fixed order and the first that fires returns, so
        // reordering them changes which plan a prompt gets.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        tracer.Record(TraceKind.Decompose, "planning \"" + prompt + "\"");

        // Plans start non-explicit; every split sets the flag, and only the pass-through leaves it
        // false, which the controller reads when sizing frame moves.
        var plan = new ThinkingPlan { OriginalPrompt = prompt, ExplicitDecomposition = false };

        // Compound-question split (W5). "Is a key a metal? Is it a good conductor?" → two
        // sub-questions, one per clause.
        IReadOnlyList<string>? compoundSplit = PromptSplitters.SplitCompoundQuestions(language, prompt);
        if (compoundSplit is not null)
        {
            // Compound clauses carry no seeds or qualifiers; each one is resolved again from its
            // own text when executed.
            foreach (string clause in compoundSplit)
                plan.SubQuestions.Add(new SubQuestion(clause,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    BridgeResolver.AnnotateRationale(ctx.Bridge, clause, "compound-question split"),
                    PlanStepKind.Compose));
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"compound-question split → {plan.SubQuestions.Count} sub-questions");
            return plan;
        }

        // WP-32: WH-coordinator split — "What does a hammer cut and call?" must become two
        // decoder targets (cut → wood, call → mallet), not one slot with a tail.
        IReadOnlyList<string>? whCoordinatorSplit = PromptSplitters.SplitWhCoordinator(language, prompt);
        if (whCoordinatorSplit is not null)
        {
            // The shared subject is resolved from the first child only and the same seed list is
            // reused for every child; an empty split yields an empty string to resolve.
            string first = whCoordinatorSplit.Count > 0 ? whCoordinatorSplit[0] : string.Empty;
            string? coEntity = ComparativeExtractor.ResolveSharedSubject(ctx.AsComparativeSubjectContext(), language, first);
            IReadOnlyList<string> coSeeds = coEntity is not null ? [coEntity] : Array.Empty<string>();
            foreach (string child in whCoordinatorSplit)
            {
                plan.SubQuestions.Add(new SubQuestion(child,
                    coSeeds,
                    Array.Empty<string>(),
                    "wh-coordinator split",
                    PlanStepKind.Compose));
            }
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"wh-coord split → {plan.SubQuestions.Count} sub-questions " +
                $"(shared subject {Quote(coEntity)})");
            return plan;
        }

        // Comparative split.
        // "Compare gold and copper as conductors" or
        // "Which is a good conductor: gold or copper?" → one sub-question carrying both subjects,
        // with the qualifier tokens of the comparison axis.
        IReadOnlyList<string>? subjects = ComparativeExtractor.ComparativeSubjects(language, prompt);
        if (subjects is not null)
        {
            // A null qualifier still produces the comparator step, with an empty token list and an
            // empty axis in the rationale.
            string? comparativeQualifier = ComparativeExtractor.ComparativeQualifier(language, prompt);
            // WP-05 W2: tokenise multi-token qualifier phrases.
            // "Which is a good conductor?" yields [good, conductor].
            // Empty list = no qualifier (e.g. "Compare gold and copper?").
            List<string> contrastQualifiers = comparativeQualifier is null
                ? new List<string>()
                : QualifierFilter.QualifierTokens(comparativeQualifier, language);
            // Single sub-question carrying both subjects + comparator contrast marker.
            // No predicted "asymmetric" comparator value: the substrate decides.
            plan.SubQuestions.Add(new SubQuestion(prompt,
                subjects.ToList(),
                contrastQualifiers,
                "comparison via comparator (axis=\"" + (comparativeQualifier ?? string.Empty) + "\")",
                PlanStepKind.Compose));
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"comparative → comparator (subjects=[{string.Join(",", subjects)}], " +
                $"axis={Quote(comparativeQualifier)}, " +
                $"tokens=[{string.Join(",", contrastQualifiers)}])");
            return plan;
        }

        // Relational-attribute split. "Which is heavier, a toaster or an elephant?" or
        // "Which is heavier between a Tesla and an elephant?" → one sub-question carrying both subjects,
        // with the parsed axis head-noun ("weight") as the qualifier.
        if (language.ParseRelationalAttribute(prompt) is { } ra)
        {
            // Measurement adjective ("how heavy is X?" embeds a heavy=large quantity axis):
            // head noun weight, not the adjective's own head word "heavy".
            string axis = ra.Axis;
            // The degree phrase replaces the parsed axis only when the resolver finds a definition
            // for it, otherwise the original axis stays.
            if (ra.DegreePhrase is { } degree
                && DegreeAxisResolver.Resolve(ctx.Vocab, ctx.Articles, degree,
                       [ra.SubjectA, ra.SubjectB]) is { } resolved)
            {
                tracer.Record(TraceKind.Decompose,
                    $"degree axis \"{degree}\" → \"{resolved}\" (substrate definition)");
                axis = resolved;
            }
            // Only the axis head word becomes the qualifier, so a multi-word axis contributes a
            // single token.
            List<string> tokens = [language.HeadWordOf(axis)];
            plan.SubQuestions.Add(new SubQuestion(prompt, new[] { ra.SubjectA, ra.SubjectB },
                tokens,
                "relational-attribute (axis=\"" + axis + "\")",
                PlanStepKind.Compose));
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"relational-attribute → subjects=[{ra.SubjectA}, {ra.SubjectB}], axis=\"{axis}\"");
            return plan;
        }

        // Word-math / quantitative path (WP-14). Travel shapes are recognised first; other
        // quantitative questions fall back to the language's own parser.
        QuantitativeShape? qq = TravelShapeBridge.FromPrompt(language, prompt) ?? language.ParseQuantitativeQuestion(prompt);
        if (qq is not null)
        {
            // Accept either Target or Agent as a seed; either may be empty for the
            // combined-rate shape.
            List<string> qSeeds = new();
            // Target is added before agent, so seed order is target then agent; either may be
            // empty, giving zero to two seeds.
            if (qq.Target.Length > 0) qSeeds.Add(qq.Target);
            if (qq.Agent.Length > 0) qSeeds.Add(qq.Agent);
            // An empty verb gives no qualifier tokens rather than one empty token.
            string[] qTokens = qq.Verb.Length > 0 ? [qq.Verb] : Array.Empty<string>();
            plan.SubQuestions.Add(new SubQuestion(prompt,
                qSeeds,
                qTokens,
                $"quantitative (frame={qq.Frame})",
                PlanStepKind.Compose));
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"quantitative → frame={qq.Frame}, " +
                $"agent=\"{qq.Agent}\", verb=\"{qq.Verb}\", " +
                $"target=\"{qq.Target}\"");
            return plan;
        }

        // Counterfactual frame. "What would happen if X disappeared?"
        // → one sub-question per candidate (the subject plus its context entities), all sharing
        // the same qualifier tokens.
        CounterfactualExtractor.Result? cf = CounterfactualExtractor.Extract(ctx.AsCounterfactualContext(), language, prompt);
        if (cf is not null)
        {
            List<string> qualifierTokens = cf.Qualifier.ToList();
            // The subject always comes first; context entities are appended only when no
            // case-insensitive duplicate is already present, so "Sun" and "sun" give one step.
            List<string> seeds = new() { cf.Subject };
            foreach (string ctxName in cf.ContextEntities)
            {
                bool dup = seeds.Any(s => string.Equals(s, ctxName, StringComparison.OrdinalIgnoreCase));
                if (!dup) seeds.Add(ctxName);
            }
            // Each candidate gets its own step over the full prompt, all sharing the same
            // qualifier list instance.
            foreach (string entity in seeds)
            {
                plan.SubQuestions.Add(new SubQuestion(prompt,
                    new[] { entity }, qualifierTokens,
                    $"counterfactual (subject=\"{entity}\", " +
                    $"candidates=[{string.Join(",", seeds)}])",
                    PlanStepKind.Compose));
            }
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                "counterfactual → candidates=[" + string.Join(",", seeds) + "]");
            return plan;
        }

        // Causal / why-because frame.
        // "What holds a snowflake together?" → one sub-question per candidate (the subject
        // plus its related entities), all sharing the same causal qualifier tags.
        CausalExtractor.Result? cs = CausalExtractor.Extract(ctx.AsCausalContext(), language, prompt);
        if (cs is not null)
        {
            // One qualifier tag per causal marker of the language.
            List<string> causalQualifiers = new();
            foreach (string m in language.CausalMarkers)
                causalQualifiers.Add("\u0001causal:" + m);
            List<string> candidates = new() { cs.Subject };
            // Duplicates are dropped case-insensitively with the subject kept first, so one
            // related entity matching the subject leaves one step.
            foreach (string other in cs.Related)
            {
                bool dup = candidates.Any(c =>
                    string.Equals(c, other, StringComparison.OrdinalIgnoreCase));
                if (!dup) candidates.Add(other);
            }
            foreach (string c in candidates)
            {
                plan.SubQuestions.Add(new SubQuestion(prompt,
                    new[] { c }, causalQualifiers,
                    $"causal/why (subject=\"{c}\", " +
                    $"candidates=[{string.Join(",", candidates)}])",
                    PlanStepKind.Compose));
            }
            plan.ExplicitDecomposition = true;
            tracer.Record(TraceKind.Decompose,
                $"causal/why → candidates=[{string.Join(",", candidates)}], " +
                $"qualifier-tags={causalQualifiers.Count}");
            return plan;
        }

        // No split applies — emit a single pass-through sub-question so the executor +
        // synthesizer can produce the existing single-clause answers unchanged.
        plan.SubQuestions.Add(new SubQuestion(prompt,
            Array.Empty<string>(),
            Array.Empty<string>(),
            "pass-through (no decomposition)",
            PlanStepKind.Compose));
        tracer.Record(TraceKind.Decompose, "pass-through (no decomposition applicable)");
        return plan;
    }

    /// <summary>Renders a string for trace text using project quoting conventions.</summary>
    private static string Quote(string? s) => s is null ? "None" : "\"" + s + "\"";

    /// <summary>
    /// Caller-bundled context. Promoted from a long parameter list as the decomposer grew new
    /// collaborators (<see cref="NgramOracle"/> for 2A head inference).
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        Substrate.Bridge.Store? Bridge = null)
    {
        /// <summary>W4 counterfactual context for <see cref="CounterfactualExtractor.Extract"/>.</summary>
        internal CounterfactualExtractor.Context AsCounterfactualContext()
            => new(Vocab, Compounds, Articles);
        /// <summary>W4 causal context for <see cref="CausalExtractor.Extract"/>.</summary>
        internal CausalExtractor.Context AsCausalContext()
            => new(Vocab, Compounds, Articles, NgramOracle);
        /// <summary>W4 relational-subject context for <see cref="ComparativeExtractor.ResolveSharedSubject"/>.</summary>
        internal ComparativeExtractor.SubjectContext AsComparativeSubjectContext()
            => new(Vocab, Compounds);
    }
}
