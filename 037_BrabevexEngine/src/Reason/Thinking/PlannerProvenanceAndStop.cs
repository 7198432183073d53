using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

#if BRABEVEX_REPEAT_COPY // repeat of enum PremiseStatus; the built copy is Reason/Thinking/PremiseStatus.cs
/// <summary>
/// Provenance tags for planner/decomposition facts and situation premises
/// (engine-foundation / world-model.md §4.7.9–.10). Design-time metadata only —
/// not serialized into the question, and evidence gating remains HL_8O***.
/// </summary>
public enum PremiseStatus
{
    /// <summary>
    /// Explicit values keep each status's numeric identity fixed if members are reordered or added.
    /// </summary>
    Given = 0,
    Inferred = 1,
    Missing = 2,
}
#endif

/// <summary>
/// One premise in a <see cref="SituationModel"/>, tagged for missing-premise
/// evaluation and later draft emission (B7 catch-all / HL_8O711).
/// </summary>
public sealed record Premise(string Text, PremiseStatus Status, string? Source = null);

/// <summary>
/// Compute/count spec carried on a method premise: the operands to be derived
/// and the operation (engine-foundation §4.7.10). Numeric execution stays in the
/// existing math evaluator.
/// </summary>
public sealed record ComputeSpec(
    string Operation,
    IReadOnlyList<string> Operands,
    string? Expression = null)
{
    /// <summary>
    /// Operand order matters for non-commutative operations: left is the first operand, right the
    /// second.
    /// </summary>
    public static ComputeSpec Binary(string operation, string left, string right)
        => new(operation, new[] { left, right });

    /// <summary>Chained binary fold over operands: <c>((a - b) - c)</c> for chain-subtract.</summary>
    public static ComputeSpec ChainSubtract(params string[] operands)
        => new("chain-subtract", operands);

    /// <summary>Chained multiply fold over operands.</summary>
    public static ComputeSpec ChainTimes(params string[] operands)
        => new("chain-times", operands);

    /// <summary>Chained add fold over parallel amounts.</summary>
    public static ComputeSpec ChainAdd(params string[] operands)
        => new("chain-add", operands);

    public static ComputeSpec Unary(string operation, string operand)
        => new(operation, new[] { operand });

    /// <summary>
    /// Expression-only specs carry no operands; consumers must read Expression instead of Operands.
    /// </summary>
    public static ComputeSpec FromExpression(string expression)
        => new("expr", Array.Empty<string>(), expression);
}

/// <summary>
/// Premise-gate helpers (engine-foundation / world-model.md §4.7.9): situation
/// assessment and the shared honest-stop contract for missing premises.
/// </summary>
public static class PremiseGate
{
    /// <summary>
    /// Decline lead when a required premise is missing.
    /// </summary>
    public const string MissingPremiseLead = "I can\'t complete that without a needed premise: ";

    /// <summary>
    /// Assesses a prompt into a <see cref="SituationModel"/> — thin delegation
    /// to <see cref="SituationExtractor.TryBuild"/>, which owns all premise
    /// construction internals.
    /// </summary>
    public static SituationModel Assess(ILanguage language, string prompt, Vocab.Vocab? vocab = null, IKindEvidence? kindEvidence = null)
    {
        // Both arguments are checked here so a null fails at the gate rather than inside the
        // extractor.
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(prompt);
        return SituationExtractor.TryBuild(language, prompt, vocab, kindEvidence);
    }

    /// <summary>
    /// Returns an honest-stop response when <paramref name="model"/> carries
    /// required MISSING premises; null when the assessment can proceed.
    /// </summary>
    public static string? TryHonestStop(SituationModel model, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(tracer);
        // Null means the caller may proceed; the list is only read once the model reports at least
        // one required missing premise.
        if (!model.HasMissingRequiredPremises) return null;
        IReadOnlyList<Premise> missing = model.MissingRequiredPremises;
        _ = missing[0];
        // Every missing premise is traced, though the returned decline lists them all in one
        // sentence.
        foreach (Premise premise in missing)
            tracer.Record(TraceKind.Agency, "plan-controller stop: missing_premise | " + premise.Text);
        return FormatDecline(missing);
    }

    public static string FormatDecline(IReadOnlyList<Premise> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        // An empty list still yields a complete sentence: the lead with its trailing colon and
        // space trimmed, then a period.
        if (missing.Count == 0)
            return MissingPremiseLead.TrimEnd(':', ' ') + ".";
        // One premise reads "lead + text."; for three it reads "lead + a; b; and c." with "; and "
        // only before the last item.
        if (missing.Count == 1)
            return MissingPremiseLead + missing[0].Text + ".";
        System.Text.StringBuilder sb = new();
        sb.Append(MissingPremiseLead);
        for (int i = 0; i < missing.Count; i++)
        {
            if (i > 0) sb.Append(i == missing.Count - 1 ? "; and " : "; ");
            sb.Append(missing[i].Text);
        }
        sb.Append('.');
        return sb.ToString();
    }

    /// <summary>True when the model has required MISSING premises — PremiseGate must
    /// fail or defer artifact application so no fluent witness is attained (B7 / §141.4).</summary>
    public static bool BlocksHostBuiltins(SituationModel? model)
        => model is not null && model.HasMissingRequiredPremises;
}
