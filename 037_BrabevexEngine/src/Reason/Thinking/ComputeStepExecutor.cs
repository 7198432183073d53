/*
 * Evaluates one compute step against values held in working-memory scratch. It reports success
 * with a formatted answer, the name of a missing operand, or an error, and traces each outcome. A
 * non-blank expression, or the "expr" operation, has its scratch references expanded and goes to
 * the arithmetic expression parser. Otherwise each operand token is read as a literal number or a
 * {name} scratch binding, and the named operation is applied. FormatAnswer renders every result
 * with a terminal period, and Describe renders a spec as text without evaluating it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Brabevex.Engine.Reason.Builtins;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

public static class ComputeStepExecutor
{
    /// <summary>
    /// TryEvaluate sets exactly one of Answer, MissingOperand or Error, matching Success.
    /// </summary>
    public sealed record Result(
        bool Success,
        string? Answer = null,
        string? MissingOperand = null,
        string? Error = null);

    public static Result TryEvaluate(ComputeSpec spec, Brabevex.Engine.Reason.WorkingMemory.WorkingMemoryScratch scratch, Brabevex.Engine.Tracing.Tracer tracer)
    {
        System.ArgumentNullException.ThrowIfNull(spec);
        System.ArgumentNullException.ThrowIfNull(scratch);
        System.ArgumentNullException.ThrowIfNull(tracer);

        // A null operation is treated as empty. Lowercasing makes operation names match
        // case-insensitively.
        string op = (spec.Operation ?? "").Trim().ToLowerInvariant();
        // A non-blank expression takes precedence over any named operation. An "expr" step with no
        // expression sends an empty string to the parser.
        if (op == "expr" || !string.IsNullOrWhiteSpace(spec.Expression))
        {
            // Token-expression path: expand scratch references, then route through the
            // arithmetic expression parser.
            string expression = spec.Expression ?? string.Empty;
            expression = ExpandPlaceholders(expression, scratch, out string? missingExpr);
            // An unresolved placeholder stops the step before parsing, so the caller can supply
            // the value and retry.
            if (missingExpr is not null)
            {
                tracer.Record(TraceKind.Plan, "compute: missing operand " + missingExpr);
                return new Result(false, MissingOperand: missingExpr);
            }
            double? exprResult = ArithmeticExpression.TryEvaluate(expression, out string? exprError);
            if (!exprResult.HasValue)
            {
                string err = exprError ?? "expression not computable";
                tracer.Record(TraceKind.Plan, "compute: failed (" + err + ")");
                return new Result(false, Error: err);
            }
            string answerStr = FormatAnswer(exprResult.Value);
            tracer.Record(TraceKind.Decision, "act: compute expr → " + answerStr);
            return new Result(true, Answer: answerStr);
        }

        // Operands are resolved in order, and the first one that fails ends the step, so later
        // operands are not examined.
        var operands = new List<double>(spec.Operands.Count);
        for (int i = 0; i < spec.Operands.Count; i++)
        {
            if (!TryResolveOperand(spec.Operands[i], scratch, out double v, out string? miss))
            {
                string missing = miss ?? $"operand[{i}]";
                tracer.Record(TraceKind.Plan, "compute: missing operand " + missing);
                return new Result(false, MissingOperand: missing);
            }
            operands.Add(v);
        }
        // Zero operands are reported as missing before dispatch, so an unknown operation with no
        // operands reports "operands" rather than "unknown operation".
        if (operands.Count == 0)
        {
            tracer.Record(TraceKind.Plan, "compute: missing operand (none supplied)");
            return new Result(false, MissingOperand: "operands");
        }

        // Binary uses only the first two operands and ignores any extras. The chain operations
        // fold left, so chain-subtract over [10, 3, 2] gives (10 - 3) - 2 = 5. Floor and ceil read
        // only the first operand. Dividing by zero yields NaN.
        double? raw = op switch
        {
            "plus" or "add" => Binary(operands, (a, b) => a + b),
            "minus" or "subtract" => Binary(operands, (a, b) => a - b),
            "times" or "multiply" or "*" => Binary(operands, (a, b) => a * b),
            "over" or "divide" or "/" => Binary(operands, (a, b) => b == 0 ? double.NaN : a / b),
            "chain-subtract" => Chain(operands, (a, b) => a - b),
            "chain-add" => Chain(operands, (a, b) => a + b),
            "chain-times" => Chain(operands, (a, b) => a * b),
            "floor" => operands.Count >= 1 ? Math.Floor(operands[0]) : null,
            "ceil" => operands.Count >= 1 ? Math.Ceiling(operands[0]) : null,
            "max" => Binary(operands, Math.Max),
            "min" => Binary(operands, Math.Min),
            _ => null,
        };
        // Null means no operation produced a value. NaN or infinity, for example from dividing by
        // zero or from overflow, is reported as a domain error rather than being formatted.
        if (raw is null || double.IsNaN(raw.Value) || double.IsInfinity(raw.Value))
        {
            string reason = raw is null ? "unknown operation '" + op + "'" : "domain error";
            tracer.Record(TraceKind.Plan, "compute: failed (" + reason + ")");
            return new Result(false, Error: reason);
        }

        string answer = FormatAnswer(raw.Value);
        tracer.Record(TraceKind.Decision, "act: compute " + op + " → " + answer);
        return new Result(true, Answer: answer);
    }

    private static double? Binary(IReadOnlyList<double> xs, Func<double, double, double> f)
        => xs.Count >= 2 ? f(xs[0], xs[1]) : null;

    private static double? Chain(IReadOnlyList<double> xs, Func<double, double, double> f)
    {
        if (xs.Count < 2) return null;
        double acc = xs[0];
        for (int i = 1; i < xs.Count; i++) acc = f(acc, xs[i]);
        return acc;
    }

    /// <summary>
    /// A braced token such as "{total cost}" is looked up as "total cost" and then as "totalcost".
    /// A bare token must parse as a number. On failure, missing holds the key or token.
    /// </summary>
    private static bool TryResolveOperand(string token, Brabevex.Engine.Reason.WorkingMemory.WorkingMemoryScratch scratch, out double value, out string? missing)
    {
        value = 0;
        missing = null;
        if (string.IsNullOrWhiteSpace(token))
        {
            missing = "empty";
            return false;
        }

        string t = token.Trim();
        if (t.StartsWith('{') && t.EndsWith('}'))
        {
            string key = t[1..^1].Trim();
            if (scratch.TryGet(key, out ScratchBinding b) && TryParseNumber(b.Value, out value))
                return true;
            string alt = Regex.Replace(key, @"\s+", "", RegexOptions.CultureInvariant);
            // The whitespace-free retry is skipped when removing whitespace leaves the key
            // unchanged.
            if (!string.Equals(alt, key, StringComparison.OrdinalIgnoreCase)
                && scratch.TryGet(alt, out b)
                && TryParseNumber(b.Value, out value))
            {
                return true;
            }
            missing = key;
            return false;
        }
        if (TryParseNumber(t, out value))
            return true;
        missing = t;
        return false;
    }

    // Expands scratch references in the expression. Any {name} left unresolved is reported
    // through missing; the expanded expression is returned either way.
    private static string? ExpandPlaceholders(string expression, Brabevex.Engine.Reason.WorkingMemory.WorkingMemoryScratch scratch, out string? missing)
    {
        missing = null;
        string cleaned = PlanExecutor.ExpandScratchRefs(expression, scratch, out bool _);
        // Only the first brace group left after expansion is reported as missing.
        var namedField = Regex.Match(cleaned, @"\{([^}]+)\}", RegexOptions.CultureInvariant);
        if (namedField.Success)
        {
            missing = namedField.Groups[1].Value.Trim();
            return cleaned;
        }
        return cleaned;
    }

    /// <summary>
    /// Trailing periods and all commas are removed before parsing, so "1,250." reads as 1250.
    /// Non-finite values such as "Infinity" are rejected.
    /// </summary>
    private static bool TryParseNumber(string s, out double value)
        => double.TryParse(s.Trim().TrimEnd('.').Replace(",", "", StringComparison.Ordinal),
                           NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           && double.IsFinite(value);

    public static string FormatAnswer(double value)
    {
        // Integers (|v| <= long.MaxValue, finite) serialize without ".0" + terminal period.
        // Non-integers serialize via double round-trip, then terminal period.
        if (double.IsInteger(value) && value >= long.MinValue && value <= long.MaxValue)
            return ((long)value).ToString(CultureInfo.InvariantCulture) + ".";
        // For example 2.5 gives "2.5.". Integers outside the long range, such as 1e20, also take
        // this path and print as "1E+20.".
        return value.ToString(CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>
    /// Shows the expression verbatim when one is set. With no operands it shows just the operation,
    /// and a single-operand floor or ceil is shown as a call. Otherwise the operands are joined
    /// with a symbol: chain-subtract over "{total}" and "3" gives "compute: {total} - 3". Unknown
    /// operations are joined by their own name.
    /// </summary>
    public static string Describe(ComputeSpec spec)
    {
        System.ArgumentNullException.ThrowIfNull(spec);
        if (!string.IsNullOrWhiteSpace(spec.Expression))
            return "compute: " + spec.Expression;
        // This branch prints the operation in its original casing, while the later branches use
        // the lowercased form.
        if (spec.Operands.Count == 0) return "compute: " + spec.Operation;
        var sb = new StringBuilder("compute: ");
        string op = spec.Operation.ToLowerInvariant();
        if ((op == "floor" || op == "ceil") && spec.Operands.Count == 1)
            return "compute: " + op + "(" + spec.Operands[0] + ")";
        string sep = op switch
        {
            "plus" or "add" or "chain-add" => " + ",
            "minus" or "subtract" or "chain-subtract" => " - ",
            "times" or "multiply" or "chain-times" or "*" => " * ",
            "over" or "divide" or "/" => " / ",
            "max" => " max ",
            "min" => " min ",
            _ => " " + op + " ",
        };
        for (int i = 0; i < spec.Operands.Count; i++)
        {
            if (i > 0) sb.Append(sep);
            sb.Append(spec.Operands[i]);
        }
        return sb.ToString();
    }
}
