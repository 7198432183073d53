/*
 * Solves word problems by passing a situation model to the MathIr builder and solver, then wraps
 * any exact answer in a one-step compute plan. When no program is built or the solve fails, it
 * abstains with a reason instead of guessing. ShouldOwn is a cheap text-and-quantity gate that
 * TryPlan checks before calling TrySolve, which does not run the gate itself. EvalPlan separately
 * replays a plan made only of compute steps through ComputeStepExecutor, storing each step's
 * number in scratch memory for the steps after it.
 */
using System.Globalization;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Offline word-math constraint solver.
/// <para>
/// Path: <see cref="SituationModel"/> → <see cref="MathIrBuilder"/> →
/// <see cref="MathIrSolver"/> → existing <see cref="ComputeStepExecutor"/> atoms.
/// </para>
/// <para><b>Authority:</b> exact <see cref="MathIr"/> solve licensed by validated
/// typed atoms; abstain otherwise. No operator-chain guesses.</para>
/// </summary>
public static class WordMathConstraintSolver
{
    public const string RationalePrefix = "word-math-constraint";

    /// <summary>
    /// Owns a prompt only if it is non-empty, has at least two finite quantities, asks something (a
    /// question mark or a listed unknown), is typed or at least 48 characters long, and does not
    /// look like bare arithmetic.
    /// </summary>
    public static bool ShouldOwn(SituationModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var prompt = model.SourcePrompt ?? string.Empty;
        if (prompt.Length == 0) return false;

        int numeric = 0;
        bool typed = false;
        foreach (var q in model.Quantities)
        {
            if (!double.IsFinite(q.Value)) continue;
            numeric++;
            if (!string.IsNullOrEmpty(q.UnitOrRole) || !string.IsNullOrEmpty(q.BoundEntity))
                typed = true;
            // A quantity counts as typed through a unit, role or bound entity, or through any one
            // of these kind flags.
            if (q.IsMoney || q.IsLength || q.IsRate || q.IsTemporal || q.IsWeight || q.IsShell)
                typed = true;
        }
        if (numeric < 2) return false;

        // For example, 'Tom has 3 apples and buys 5 more.' has no question mark, so it is refused
        // unless the model lists an unknown.
        bool asksUnknown = prompt.Contains('?', StringComparison.Ordinal)
                           || model.Unknowns.Count > 0;
        if (!asksUnknown) return false;

        if (!typed && prompt.Length < 48) return false;
        if (IsMostlyArithmeticSurface(prompt)) return false;
        return true;
    }

    public static ThinkingPlan? TryPlan(SituationModel model, Brabevex.Engine.Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!ShouldOwn(model)) return null;
        var result = TrySolve(model, tracer);
        return result.Success ? result.Plan : null;
    }

    public static Result TrySolve(SituationModel model, Brabevex.Engine.Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        tracer ??= Brabevex.Engine.Tracing.Tracer.Null();

        // Only finite quantities are counted; a model whose values are all NaN or infinite
        // abstains before any IR is built.
        int nq = model.Quantities.Count(q => double.IsFinite(q.Value));
        if (nq == 0)
        {
            tracer.Record(TraceKind.Note, "constraint-solver abstain: no quantities extracted");
            return Abstain("no quantities extracted");
        }

        tracer.Record(TraceKind.Note,
            $"constraint-solver: n={nq} path=math-ir-typed");

        var ir = MathIrBuilder.TryBuild(model, tracer);
        if (ir is not null)
        {
            tracer.Record(TraceKind.Note,
                $"math-ir build: license={ir.LicenseNote} " +
                $"vars={ir.Vars.Count} constraints={ir.Constraints.Count}");
            var irResult = MathIrSolver.TrySolve(ir);
            // A success whose value is null is treated as an abstain, not as an answer.
            if (irResult.Success && irResult.Value is double mv)
            {
                tracer.Record(TraceKind.Note,
                    "math-ir solve: " + irResult.Expression + " → " + Fmt(mv));
                // When the solver gives no expression, the formatted value itself becomes the
                // plan's expression.
                return Succeed(model, mv, irResult.Expression ?? Fmt(mv), tracer,
                    candidateCount: 1, strategy: "math-ir/" + (ir.LicenseNote ?? "solve"));
            }
            tracer.Record(TraceKind.Note,
                "math-ir abstain: " + irResult.AbstainReason);
            return Abstain(irResult.AbstainReason ?? "math-ir underdetermined");
        }

        tracer.Record(TraceKind.Note,
            "constraint-solver abstain: no math-ir program licensed " +
            $"(quantities={nq}, unknowns={model.Unknowns.Count})");
        return Abstain("no math-ir program licensed");
    }

    /// <summary>
    /// Evaluate an all-compute plan step by step (used only on already-licensed plans,
    /// not as an entry to solve guessing).
    /// </summary>
    public static double? EvalPlan(ThinkingPlan plan, Brabevex.Engine.Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        tracer ??= Brabevex.Engine.Tracing.Tracer.Null();

        var scratch = new WorkingMemoryScratch(32);
        double? last = null;
        for (int i = 0; i < plan.SubQuestions.Count; i++)
        {
            var sq = plan.SubQuestions[i];
            // Any step that is not a compute step, fails, or yields a non-numeric or non-finite
            // answer makes the whole replay return null.
            if (sq.Kind != PlanStepKind.Compute || sq.Compute is null) return null;
            var r = ComputeStepExecutor.TryEvaluate(sq.Compute, scratch, tracer);
            if (!r.Success || string.IsNullOrEmpty(r.Answer)) return null;
            // Surrounding whitespace and trailing periods are stripped, so '12.' parses as 12 and
            // is bound as '12'.
            var ts = r.Answer.Trim().TrimEnd('.');
            if (!double.TryParse(ts, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v))
                return null;
            last = v;
            // Slot numbers are one-based, so the first step's result is bound as step 1 and stays
            // in the shared scratch for later steps.
            scratch.Bind(PlanExecutor.StepSlotName(i + 1), ts,
                ScratchBindingKind.Quantity, hopIndex: i + 1, provenance: RationalePrefix);
        }
        // Returns the last step's value; a plan with no sub-questions returns null.
        return last;
    }

    private static bool IsMostlyArithmeticSurface(string prompt)
    {
        int letters = 0, digits = 0;
        foreach (char c in prompt)
        {
            if (char.IsLetter(c)) letters++;
            else if (char.IsDigit(c)) digits++;
        }
        // A prompt with no digits is never treated as arithmetic surface.
        if (digits == 0) return false;
        // For example, 'What is 3 + 4?' is 14 characters with 6 letters and 2 digits, so it is
        // refused as bare arithmetic.
        if (prompt.Length < 40 && letters <= 18 && digits >= 2) return true;
        if (prompt.Length < 28 && letters < 12) return true;
        return false;
    }

    private static Result Succeed(
        SituationModel model, double value, string expr,
        Brabevex.Engine.Tracing.Tracer tracer, int candidateCount, string strategy)
    {
        // The plan holds a single compute step built from the expression, with the strategy
        // recorded in its rationale.
        var plan = new ThinkingPlan
        {
            OriginalPrompt = model.SourcePrompt,
            ExplicitDecomposition = true,
            Situation = model
        };
        plan.SubQuestions.Add(new SubQuestion(
            Prompt: "compute: " + expr,
            Subjects: Array.Empty<string>(),
            Qualifier: Array.Empty<string>(),
            Rationale: RationalePrefix + "/" + strategy + ": " + expr,
            Kind: PlanStepKind.Compute,
            Compute: ComputeSpec.FromExpression(expr)));

        tracer.Record(TraceKind.Note,
            $"constraint-solver plan [{strategy}]: {expr} → {Fmt(value)}");

        return new Result(true, value, expr, plan, null, candidateCount, strategy);
    }

    private static Result Abstain(string reason) =>
        new(false, null, null, null, reason, 0, null);

    private static string Fmt(double value)
    {
        // Values within 1e-9 of an integer print as that integer, so 5.0000000001 gives '5';
        // others use 15 significant digits, so 2.5 gives '2.5'.
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return Math.Round(value).ToString(CultureInfo.InvariantCulture);
        return value.ToString("G15", CultureInfo.InvariantCulture);
    }

    public sealed record Result(
        bool Success,
        double? Value = null,
        string? Expression = null,
        ThinkingPlan? Plan = null,
        string? AbstainReason = null,
        int CandidateCount = 0,
        string? Strategy = null);
}
