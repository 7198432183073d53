/*
 * Solves a set of arithmetic constraints by forward propagation. Known variable values seed a
 * table, and each constraint whose arguments are all known writes its target's value and a
 * parenthesised expression string. TrySolve repeats passes over the pending constraints until none
 * remain, a pass makes no progress, or 64 passes have run. TryEval computes a single constraint,
 * and Fmt renders numbers for the expressions. A target that already holds a value is checked
 * rather than overwritten. Success requires every constraint to be consumed and the goal to hold a
 * finite value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brabevex.Engine.Reason.Thinking;

public static class MathIrSolver
{
    /// <summary>
    /// A failed result carries only AbstainReason, while a successful one carries Value, Expression
    /// and the IR's LicenseNote.
    /// </summary>
    public sealed record Result(
        bool Success,
        double? Value = null,
        string? Expression = null,
        string? AbstainReason = null,
        string? LicenseNote = null);

    public static Result TrySolve(MathIr ir)
    {
        ArgumentNullException.ThrowIfNull(ir);
        if (string.IsNullOrEmpty(ir.GoalId)) return Abstain("no goal variable");
        if (ir.Find(ir.GoalId) is null) return Abstain("goal not in vars");
        if (ir.Constraints.Count == 0) return Abstain("no constraints");

        // Ordinal comparison means ids match exactly and case-sensitively.
        var values = new Dictionary<string, double?>(StringComparer.Ordinal);
        var exprs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var v in ir.Vars)
        {
            values[v.Id] = v.Value;
            exprs[v.Id] = v.Expression;
        }

        var pending = ir.Constraints.ToList();
        const int maxPass = 64;
        var pass = 0;
        // The pass cap bounds the work, and the progress check below ends the loop early once
        // nothing more can be solved.
        while (pending.Count > 0 && pass++ < maxPass)
        {
            var progressed = false;
            // Walking from the end lets RemoveAt(i) drop the current item without shifting the
            // ones not yet visited.
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                var c = pending[i];
                if (!TryEval(c, values, exprs, out var computed, out var computedExpr))
                    continue;
                // When the target is already known, the constraint becomes a consistency check: 5
                // against 5.0000001 passes, but 5 against 6 abstains.
                if (values.TryGetValue(c.TargetId, out var existing) && existing is not null)
                {
                    if (Math.Abs(existing.Value - computed) > 1e-6)
                        return Abstain($"contradiction on {c.TargetId}: {Fmt(existing.Value)} vs {Fmt(computed)}");
                    pending.RemoveAt(i);
                    progressed = true;
                    continue;
                }
                values[c.TargetId] = computed;
                exprs[c.TargetId] = computedExpr;
                pending.RemoveAt(i);
                progressed = true;
            }
            if (!progressed) break;
        }

        // Any constraint left over, even one unrelated to the goal, makes the whole solve abstain.
        if (pending.Count > 0)
            return Abstain($"underdetermined: {pending.Count} constraints unsolved");

        if (values.TryGetValue(ir.GoalId, out var goal) && goal is { } goalValue && double.IsFinite(goalValue))
        {
            return new Result(
                Success: true,
                Value: goalValue,
                Expression: exprs.GetValueOrDefault(ir.GoalId) ?? Fmt(goalValue),
                LicenseNote: ir.LicenseNote);
        }

        return Abstain("goal not grounded");
    }

    private static bool TryEval(
        MathConstraint c,
        IReadOnlyDictionary<string, double?> val,
        IReadOnlyDictionary<string, string?> expr,
        out double result,
        out string resultExpr)
    {
        result = 0;
        resultExpr = "";
        // A constraint with no arguments never evaluates, so it stays pending.
        if (c.ArgIds.Count == 0) return false;
        var args = new List<double>(c.ArgIds.Count);
        var exprArgs = new List<string>(c.ArgIds.Count);
        foreach (var id in c.ArgIds)
        {
            // A missing, null or non-finite argument defers the constraint to a later pass.
            if (!val.TryGetValue(id, out var v) || v is not { } d || !double.IsFinite(d))
                return false;
            args.Add(d);
            // When a variable has no expression, the formatted number is used instead.
            exprArgs.Add(expr.GetValueOrDefault(id) ?? Fmt(d));
        }

        switch (c.Op)
        {
            case MathOp.Sum:
                result = args.Sum();
                resultExpr = "(" + string.Join(" + ", exprArgs) + ")";
                return double.IsFinite(result);
            case MathOp.Diff:
                if (args.Count < 2) return false;
                result = args[0];
                // For example, args 10, 3 and 2 give 10 - 3 - 2 = 5 and "(10 - 3 - 2)".
                for (var i = 1; i < args.Count; i++) result -= args[i];
                resultExpr = "(" + string.Join(" - ", exprArgs) + ")";
                return double.IsFinite(result);
            case MathOp.Product:
                result = 1;
                foreach (var a in args) result *= a;
                resultExpr = exprArgs.Count == 2 ? $"({exprArgs[0]} * {exprArgs[1]})" : "(" + string.Join(" * ", exprArgs) + ")";
                return double.IsFinite(result);
            case MathOp.Scale:
                if (args.Count != 1 || c.Scalar is not { } sc) return false;
                result = args[0] * sc;
                resultExpr = $"({exprArgs[0]} * {Fmt(sc)})";
                return double.IsFinite(result);
            case MathOp.PercentOf:
                if (args.Count != 1 || c.Scalar is not { } pct) return false;
                // For example, pct 15 applied to 200 gives 30 and "(200 * 0.15)" when the argument
                // has no expression.
                result = args[0] * (pct / 100.0);
                resultExpr = $"({exprArgs[0]} * {Fmt(pct / 100.0)})";
                return double.IsFinite(result);
            case MathOp.Quotient:
                if (args.Count != 2) return false;
                // A near-zero divisor returns false, so the constraint stays pending and the solve
                // ends underdetermined.
                if (Math.Abs(args[1]) < 1e-12) return false;
                result = args[0] / args[1];
                resultExpr = $"({exprArgs[0]} / {exprArgs[1]})";
                return double.IsFinite(result);
            default:
                return false;
        }
    }

    private static Result Abstain(string reason) => new(false, AbstainReason: reason);

    private static string Fmt(double value)
    {
        // Values within 1e-9 of an integer print as that integer, so 3.0000000001 prints "3".
        // Other values use up to 15 significant digits, so 2.5 prints "2.5".
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return Math.Round(value).ToString(CultureInfo.InvariantCulture);
        return value.ToString("G15", CultureInfo.InvariantCulture);
    }
}
