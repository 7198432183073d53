using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// Stage 2a-chain (Layer 3 §VII.8 step 6, the coarse-typed backward chain):
/// the second answer to a relation-shaped question, after the Stage2a
/// 1-hop scan whose result — proved on the §16 benchmark — is unverifiable
/// for queries whose answer lives two hops away. The sentence "Where is
/// France?" reduces to the subject 'France', and a single-relation scan
/// returns Fr Esp Ar … capital — the topic cloaked by country, which does
/// not verify against anything. The typed chain closes that gap honestly:
/// the relation signatures are *induced* from the cloaked triples
/// (RelationSignatureInducer — the Sg ∈ Σ(Q) discharge step), the typed
/// planner expands subject → capital → Place[Country] → locate → Place
/// holding — and the chain is real exactly when the corpus states its
/// terminal link: the §15 Stage2c answer, produced when the substrate
/// truth agrees, never a fabricated reading of the 1-hop result.
///
/// Admission is inference: the TypedChain InferenceRecord names the
/// relations the derivation followed; the answer is a necessary
/// consequence of the chain's verified edges, not a pattern label.
/// </summary>
public static class TypedChainStage
{
    public sealed record Context(
        Vocab.Vocab Vocab,
        Substrate.GrammarTriples.Store GrammarTriples,
        ILanguage Language,
        IWindowedCooccurrence? Windowed = null,
        StandingInducerLoop? StandingInducer = null);

    private const int MaxLen = 3;

    /// <summary>
    /// Only the exact string "0" disables the stage; an unset variable, "false" or " 0" all leave
    /// it enabled.
    /// </summary>
    public static bool Enabled =>
        !string.Equals(Environment.GetEnvironmentVariable("BRABEVEX_TYPED_CHAIN"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Returns a sentence only when a verified chain reaches a Place; returns null when no subject
    /// is found, no chain shapes are induced, or the chain does not verify. Null arguments throw
    /// before any work is done.
    /// </summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        var subject = LocationStage.SubjectSurfaceFromPrompt(ctx.Language, prompt);
        if (string.IsNullOrEmpty(subject))
        {
            return null; // not a relation-shaped question
        }

        // Without a supplied windowed co-occurrence source, a fresh empty one is used, so typing
        // then rests on grammar triples and vocabulary alone.
        var typer = new EntityTyper.Context(ctx.Windowed ?? new WindowedCooccurrence(), ctx.GrammarTriples, ctx.Vocab, ctx.Language);

        // Standing loop tick (BEFORE induction, so this very induction
        // consults an adopted learned signature): verify-then-adopt one
        // more induced rule set against the live scan — counter-disjoint,
        // tick-capped, rolls back on regression, so it can never harm the
        // currently-answered set. Adoption is grounded only when the
        // preserve set is non-empty.
        if (ctx.StandingInducer is { } loop)
        {
            var outcome = loop.ReDeriveSignatures(typer);
            if (outcome.Adopted)
            {
                tracer.Record(TraceKind.Selection, $"standing inducer adopted {loop.AdoptedRules.Count} signature rule(s)");
            }
            else if (outcome.RolledBack)
            {
                tracer.Record(TraceKind.Selection, "standing inducer rejected candidate: " + outcome.Detail);
            }
        }

        // The induced signatures ARE the chain — the conditionals are not
        // relocated into a static knowledge base (Layer 3 Thesis 1).
        // At least a 3-hop budget: induction surfaces admission chains
        // (the born→capital→location corpus row is 3 edges), and the depth
        // cap alone — not rule sparsity — must decide how far a chain goes.
        var inducedRules = RelationSignatureInducer.Induce(typer);
        if (inducedRules.Count == 0)
        {
            return null; // the corpus declares no chain shapes
        }

        var planner = new TypedChainPlanner.Context(typer, inducedRules);
        // The subject surface is passed unchanged, so the planner sees the same spelling
        // LocationStage extracted from the prompt.
        var solution = TypedChainPlanner.Solve(planner, subject, CoarseType.Place, MaxLen);
        // An unverified solution yields null rather than a partial answer, which leaves the
        // question to whatever the caller tries next.
        if (!solution.Verified)
        {
            return null;
        }

        tracer.Record(TraceKind.Hit, $"stage 2a-chain hit: {subject} -> Place via " +
                                     $"[{string.Join(", ", solution.Chain)}]");
        // One premise is recorded per relation, in the order the chain followed them, so the trace
        // reads subject-first.
        tracer.RecordInference(new InferenceRecord(
            Mode: ReasoningMode.Abductive,
            Premises: solution.Chain.Select(rel => $"{subject} —{rel}→ …").ToList(),
            PremiseCitations: new[] { "every hop verified against a stored fact" },
            Conclusion: $"{subject} reaches {solution.Answer}",
            RuleLabel: "type-directed backward chaining with per-hop verification — " +
                  "a confirmed chain yields a necessary answer"));
        return Compose(solution.Answer);
    }

    /// <summary>
    /// The subject surface nearest the WH-word (LocationStage's definition —
    /// exposed so inspectors/tests speak the same subject the stage does).
    /// </summary>
    public static string SubjectSurfaceFromPrompt(ILanguage language, string prompt) =>
        LocationStage.SubjectSurfaceFromPrompt(language, prompt);

    private static string Compose(string answer)
    {
        // Trimming comes first so leading spaces neither take the capital nor leave a
        // whitespace-only answer looking non-empty.
        var trimmed = answer.Trim();
        if (trimmed.Length == 0)
        {
            // An empty or all-whitespace answer returns an empty string, not null and not ".".
            return trimmed;
        }

        // For example, "paris" becomes "Paris." and "Paris." stays "Paris.". Only the first
        // character is upper-cased with invariant culture, so the result does not depend on the
        // host locale.
        var cased = char.ToUpper(trimmed[0], CultureInfo.InvariantCulture) + trimmed[1..];
        return cased.EndsWith('.') ? cased : cased + ".";
    }
}
