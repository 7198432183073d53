/*
 * Answers yes/no questions about whole numbers: parity, primality, divisibility, inclusive ranges,
 * perfect squares, powers of two and comparisons. TryMatch reads the tokenized prompt against
 * fixed patterns in turn and records an "op" name and its operands as strings in the BuiltinMatch.
 * Invoke reads those back, turns the operands into long values and computes the fact, answering
 * "Yes." or "No.". A compare's left side may be an arithmetic expression; it is checked with
 * ArithmeticExpression during matching and evaluated again during Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>
/// Bounded integer facts and compares, e.g. "is 7 even?", "is 14 divisible by 7?".
/// </summary>
public sealed class MathPredicateBuiltin : IHostBuiltinTool
{
    public string Name => "math_predicate";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        var cleaned = BuiltinPromptNormalize.Tokenize(prompt);
        // Every pattern below needs a leading "is" and at least three tokens; all other prompts
        // are left for other tools.
        if (cleaned.Count < 3 || cleaned[0] is not ("is" or "does"))
        {
            return false;
        }

        // "is 7 even" / "is 13 prime"
        if (cleaned.Count == 3 &&
            cleaned[0] == "is" &&
            BuiltinNumberParse.TryParseToken(cleaned[1], out _) &&
            cleaned[2] is "even" or "odd" or "prime")
        {
            match.Set("op", cleaned[2]);
            match.Set("left", cleaned[1]);
            return true;
        }

        // "is 14 divisible by 7"
        if (cleaned.Count == 5 &&
            cleaned[0] == "is" &&
            cleaned[2] == "divisible" &&
            cleaned[3] == "by" &&
            BuiltinNumberParse.TryParseToken(cleaned[1], out _) &&
            BuiltinNumberParse.TryParseToken(cleaned[4], out _))
        {
            match.Set("op", "divisible");
            match.Set("left", cleaned[1]);
            match.Set("right", cleaned[4]);
            return true;
        }

        // "is 15 between 10 and 20" (inclusive)
        if (cleaned.Count >= 6 &&
            cleaned[0] == "is" &&
            BuiltinNumberParse.TryParseToken(cleaned[1], out _) &&
            cleaned[2] == "between" &&
            BuiltinNumberParse.TryParseToken(cleaned[3], out _) &&
            cleaned[4] == "and" &&
            BuiltinNumberParse.TryParseToken(cleaned[5], out _))
        {
            match.Set("op", "between");
            match.Set("left", cleaned[1]);
            match.Set("lo", cleaned[3]);
            match.Set("hi", cleaned[5]);
            return true;
        }

        // "is 16 a perfect square" / "is 8 a power of two"
        if (cleaned[0] == "is" && BuiltinNumberParse.TryParseToken(cleaned[1], out _))
        {
            var i = 2;
            // The article is optional, so both "is 16 a perfect square" and "is 16 perfect square"
            // match.
            if (i < cleaned.Count && cleaned[i] is "a" or "an")
            {
                i++;
            }

            if (i + 1 < cleaned.Count &&
                cleaned[i] == "perfect" &&
                cleaned[i + 1] == "square")
            {
                match.Set("op", "perfect_square");
                match.Set("left", cleaned[1]);
                return true;
            }

            if (i + 2 < cleaned.Count &&
                cleaned[i] == "power" &&
                cleaned[i + 1] == "of" &&
                cleaned[i + 2] == "two")
            {
                match.Set("op", "power_of_two");
                match.Set("left", cleaned[1]);
                return true;
            }
        }

        // "is 6 times 7 greater than 10" — compound left expr (closed-form arithmetic LHS)
        // and "is 3 + 5 equal to 8"; single-token-only compares remain ("is 7 greater than 5").
        if (TryMatchCompareExpr(cleaned, out var op, out var leftExpr, out var rightTok))
        {
            match.Set("op", op);
            match.Set("left_expr", leftExpr);
            match.Set("right", rightTok);
            return true;
        }

        return false;
    }

    private static bool TryMatchCompareExpr(
        List<string> cleaned,
        out string op,
        out string leftExpr,
        out string rightTok)
    {
        op = "";
        leftExpr = "";
        rightTok = "";
        if (cleaned.Count < 5 || cleaned[0] != "is")
        {
            return false;
        }

        // Scans for the first comparison word that has a numeric token in the right-hand position,
        // so the right side is always a single number. For example, with tokens [is, 6, times, 7,
        // greater, than, 10], cmpIdx is 4, rTokIdx is 6 and the left tokens are [6, times, 7].
        for (var cmpIdx = 1; cmpIdx < cleaned.Count - 1; cmpIdx++)
        {
            string? compareOp = null;
            var rTokIdx = -1;

            if (cleaned[cmpIdx] is "greater" or "more" or "bigger" &&
                cmpIdx + 1 < cleaned.Count &&
                cleaned[cmpIdx + 1] == "than" &&
                cmpIdx + 2 < cleaned.Count)
            {
                compareOp = "gt";
                rTokIdx = cmpIdx + 2;
            }
            else if (cleaned[cmpIdx] is "less" or "smaller" &&
                     cmpIdx + 1 < cleaned.Count &&
                     cleaned[cmpIdx + 1] == "than" &&
                     cmpIdx + 2 < cleaned.Count)
            {
                compareOp = "lt";
                rTokIdx = cmpIdx + 2;
            }
            else if (cleaned[cmpIdx] == "equal" &&
                     cmpIdx + 1 < cleaned.Count &&
                     cleaned[cmpIdx + 1] == "to" &&
                     cmpIdx + 2 < cleaned.Count)
            {
                compareOp = "eq";
                rTokIdx = cmpIdx + 2;
            }
            else if (cleaned[cmpIdx] is "==" or "=" && cmpIdx + 1 < cleaned.Count)
            {
                compareOp = "eq";
                rTokIdx = cmpIdx + 1;
            }

            if (compareOp is null ||
                rTokIdx < 0 ||
                !BuiltinNumberParse.TryParseToken(cleaned[rTokIdx], out _) ||
                cmpIdx <= 1)
            {
                continue;
            }

            var leftTokens = cleaned.GetRange(1, cmpIdx - 1);
            if (leftTokens.Count == 1 && BuiltinNumberParse.TryParseToken(leftTokens[0], out _))
            {
                op = compareOp;
                leftExpr = leftTokens[0];
                rightTok = cleaned[rTokIdx];
                return true;
            }

            var joinedTail = string.Join(' ', leftTokens);
            // The left side is accepted only if it evaluates either space-joined or with its
            // tokens glued together; otherwise the scan looks for a later comparison word.
            if (ArithmeticExpression.TryEvaluate(joinedTail, out _) is null && leftTokens.Count >= 2)
            {
                var joinedConcat = string.Concat(leftTokens);
                if (ArithmeticExpression.TryEvaluate(joinedConcat, out _) is null)
                {
                    continue;
                }
            }

            // The space-joined form is preferred; the glued form is stored only when the spaced
            // one fails to evaluate.
            var leftJoin = string.Join(' ', leftTokens);
            if (ArithmeticExpression.TryEvaluate(leftJoin, out _) is null)
            {
                leftJoin = string.Concat(leftTokens);
            }

            if (ArithmeticExpression.TryEvaluate(leftJoin, out _) is null)
            {
                continue;
            }

            op = compareOp;
            leftExpr = leftJoin;
            rightTok = cleaned[rTokIdx];
            return true;
        }

        return false;
    }

    public string Invoke(BuiltinMatch match)
    {
        var op = match.Get("op", "");
        long left;
        var le = match.Get("left_expr", "");
        if (!string.IsNullOrEmpty(le))
        {
            if (!TryResolveIntegerOperand(le, out left))
            {
                return "I can't evaluate that.";
            }
        }
        else
        {
            left = long.Parse(match.Get("left", ""), CultureInfo.InvariantCulture);
        }

        // Single-operand ops store no "right", so it defaults to 0 and is only read by the
        // comparisons and "divisible".
        var right = long.Parse(match.Get("right", "0"), CultureInfo.InvariantCulture);
        // Checked before the switch so the modulo below never divides by zero.
        if (op == "divisible" && right == 0)
        {
            return "Division by zero is undefined.";
        }

        if (op == "between")
        {
            var lo = long.Parse(match.Get("lo", ""), CultureInfo.InvariantCulture);
            var hi = long.Parse(match.Get("hi", ""), CultureInfo.InvariantCulture);
            // Bounds given in either order are accepted: "is 15 between 20 and 10" is treated as
            // 10 to 20, which gives "Yes.".
            if (lo > hi)
            {
                (lo, hi) = (hi, lo);
            }

            return left >= lo && left <= hi ? "Yes." : "No.";
        }

        var truth = op switch
        {
            "gt" => left > right,
            "lt" => left < right,
            "eq" => left == right,
            "even" => left % 2 == 0,
            "odd" => left % 2 != 0,
            "prime" => IsPrime(left),
            "divisible" => left % right == 0,
            "perfect_square" => IsPerfectSquare(left),
            "power_of_two" => IsPowerOfTwo(left),
            _ => false
        };

        return truth ? "Yes." : "No.";
    }

    private static bool TryResolveIntegerOperand(string text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var compact = ArithmeticExpression.TryEvaluate(text, out _);
        // A plain single token that the expression evaluator rejects is still accepted as a
        // number.
        if (compact is null && BuiltinNumberParse.TryParseToken(text.Trim(), out var single))
        {
            compact = single;
        }

        if (compact is not { } d || double.IsNaN(d) || double.IsInfinity(d))
        {
            return false;
        }

        // Values within 1e-9 of a whole number are rounded to it, so 6 times 7 gives 42, while 7 /
        // 2 = 3.5 is rejected.
        if (Math.Abs(d - Math.Round(d)) > 1e-9)
        {
            return false;
        }

        value = (long)Math.Round(d);
        return true;
    }

    private static bool IsPrime(long n)
    {
        if (n < 2)
        {
            return false;
        }

        // After excluding values below 2, this catches 2 and 3, so the loop below only sees odd
        // values of 5 or more.
        if (n < 4)
        {
            return true;
        }

        if (n % 2 == 0)
        {
            return false;
        }

        // Trial division by odd numbers up to the square root; for 9 the first divisor, 3, already
        // returns false.
        for (long i = 3; i * i <= n; i += 2)
        {
            if (n % i == 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsPerfectSquare(long n)
    {
        if (n < 0)
        {
            return false;
        }

        // 0 and 1 are squares; this also keeps the r > 0 check below from rejecting 0.
        if (n < 2)
        {
            return true;
        }

        // Rounding the floating-point root and squaring it again checks the result exactly: 15
        // gives r = 4 and 16 ≠ 15, so false.
        var r = (long)Math.Round(Math.Sqrt(n));
        return (r * r) == n && r > 0;
    }

    private static bool IsPowerOfTwo(long n)
    {
        // n - 1 flips the lowest set bit and the bits below it, so the AND is zero only when one
        // bit is set: 8 & 7 = 0, but 6 & 5 = 4.
        return n > 0 && (n & (n - 1)) == 0;
    }
}
