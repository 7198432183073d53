/*
 * Turns an arithmetic phrase, written with symbols or with operator words such as "plus" or
 * "divided by", into a double. TryEvaluate lowercases the input and rewrites the operator words
 * into symbols. It then lexes the text into number, operator and parenthesis records, reorders
 * them into postfix order with a shunting-yard pass, and evaluates the postfix list on a stack.
 * Each stage returns null for input it cannot handle, and that null ends the pipeline, so callers
 * get a plain null for every kind of failure. Only the evaluator fills in the domain-error text.
 */
using System.Text;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>Deterministic arithmetic for the word builtins.</summary>
public static class ArithmeticExpression
{
    /// <summary>
    /// Lex + parse + evaluate, or null when the input is not a valid expression or is a bare literal.
    /// </summary>
    public static double? TryEvaluate(string input) => TryEvaluate(input, out _);

    /// <summary>
    /// Evaluates <paramref name="input"/>. Returns null when the input is not a valid expression,
    /// is just a bare literal, or triggers a domain error (e.g. division by zero). When a
    /// domain error occurs, <paramref name="domainError"/> carries a short human-readable
    /// reason; otherwise it is null.
    /// </summary>
    public static double? TryEvaluate(string input, out string? domainError)
    {
        ArgumentNullException.ThrowIfNull(input);
        // It is set before any early return, so every null result that is not a domain error
        // leaves it null.
        domainError = null;
        // Input is lowercased first because the operator words are matched exactly in lowercase,
        // so "Plus" becomes "plus" and then " + ".
        var lowered = NormalizeWordOperators(input.ToLowerInvariant());
        var tokens = Lex(lowered);
        if (tokens is null || tokens.Count == 0)
        {
            return null;
        }

        // A lone number such as "7" or "-5" counts as no expression, but "(5)" lexes to three
        // tokens and still evaluates to 5.
        if (tokens.Count == 1 && tokens[0] is NumTok)
        {
            return null;
        }

        var rpn = ToRpn(tokens);
        return rpn is null ? null : EvalRpn(rpn, out domainError);
    }

    private static string NormalizeWordOperators(string s)
    {
        // Splitting with default separators breaks on any whitespace and drops empty entries, so
        // runs of spaces and tabs collapse.
        var parts = s.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        var buf = new StringBuilder();
        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            // Two-word forms match only when the whole phrase is there; a "divided" without a
            // following "by" passes through as a word, and Lex then rejects it.
            if (p is "divided" or "multiplied" && i + 1 < parts.Length && parts[i + 1] == "by")
            {
                buf.Append(p == "divided" ? " / " : " * ");
                // This skips "by"; the loop's own increment then moves past it.
                i++;
            }
            else if (p == "to" && i + 3 < parts.Length && parts[i + 1] == "the" && parts[i + 2] == "power" && parts[i + 3] == "of")
            {
                buf.Append(" ^ ");
                i += 3;
            }
            else
            {
                // Unknown words are copied through with spaces around them; any letters left
                // behind make Lex reject the whole input.
                buf.Append(
                    p switch {
                        "plus" => " + ",
                        "minus" => " - ",
                        "times" => " * ",
                        "over" => " / ",
                        "mod" or "modulo" => " % ",
                        _ => " " + p + " "
                    });
            }
        }

        return buf.ToString();
    }

    private static List<Tok>? Lex(string s)
    {
        var tokens = new List<Tok>();
        // This is true at the start, after "(" and after a binary operator, meaning the next item
        // must be a value; it decides whether + or - is a sign or an operator.
        var expectOperand = true;
        var i = 0;
        while (i < s.Length)
        {
            var ch = s[i];
            if (char.IsWhiteSpace(ch))
            {
                i++;
            }
            else if (ch == '(')
            {
                tokens.Add(new ParenTok(true));
                expectOperand = true;
                i++;
            }
            else if (ch == ')')
            {
                tokens.Add(new ParenTok(false));
                expectOperand = false;
                i++;
            }
            else if (ch is '+' or '-' or '*' or '/' or '%' or '^' or '×' or '÷')
            {
                var op = ch switch {
                    '×' => '*',
                    '÷' => '/',
                    _ => ch
                };
                // In operand position a + or - is a sign folded into the literal, so "3 * -2"
                // lexes as 3, *, -2. Digits must follow, with spaces allowed, so "-(2)" is
                // rejected.
                if (expectOperand && (op == '+' || op == '-'))
                {
                    var (val, next) = ReadNumber(s, i + 1, op == '-' ? -1 : 1);
                    if (val is null)
                    {
                        return null;
                    }

                    tokens.Add(new NumTok(val.Value));
                    i = next;
                    expectOperand = false;
                    continue;
                }

                // Any other operator where a value is expected, as in "* 3" or "2 + * 3", fails
                // lexing.
                if (expectOperand)
                {
                    return null;
                }

                tokens.Add(new OpTok(op));
                expectOperand = true;
                i++;
            }
            else if (char.IsDigit(ch) || ch == '.')
            {
                // Digits are accepted even right after a number or ")", so "2 3" lexes as two
                // numbers; evaluation later rejects it by leaving two values on the stack.
                var (val, next) = ReadNumber(s, i);
                if (val is null)
                {
                    return null;
                }

                tokens.Add(new NumTok(val.Value));
                i = next;
                expectOperand = false;
            }
            else
            {
                // Any other character, including letters from unrecognised words, rejects the
                // input.
                return null;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Skips whitespace and reads the longest run of digits and dots, then parses it with the
    /// invariant culture so "." is the decimal point. If there are no digits, or the run is bad
    /// like "1.2.3", it returns null with next left at start. Otherwise next points just past the
    /// number and the sign is already applied.
    /// </summary>
    private static (double? value, int next) ReadNumber(string s, int start, int sign = 1)
    {
        var i = start;
        while (i < s.Length && char.IsWhiteSpace(s[i]))
        {
            i++;
        }

        var numStart = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
        {
            i++;
        }

        if (i == numStart)
        {
            return (null, start);
        }

        return double.TryParse(s[numStart..i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? (sign * n, i)
            : (null, start);
    }

    private static List<Tok>? ToRpn(List<Tok> tokens)
    {
        var output = new List<Tok>();
        var ops = new Stack<Tok>();
        foreach (var token in tokens)
        {
            switch (token)
            {
                case NumTok:
                    output.Add(token);
                    break;
                case OpTok o:
                    // Left-associative operators pop on equal precedence, so "8 - 3 - 2" becomes 8
                    // 3 - 2 - = 3. For ^ only strictly higher precedence pops, so "2 ^ 3 ^ 2"
                    // becomes 2 3 2 ^ ^ = 2^9 = 512.
                    while (ops.TryPeek(out var top) && top is OpTok t
                        && (IsRightAssociative(o.Op) ? Precedence(t.Op) > Precedence(o.Op) : Precedence(t.Op) >= Precedence(o.Op)))
                    {
                        output.Add(ops.Pop());
                    }

                    ops.Push(o);
                    break;
                case ParenTok { Open: true } open:
                    ops.Push(open);
                    break;
                case ParenTok close:
                    // A ")" flushes operators back to its matching "(", which is then discarded;
                    // reaching no "(" means the input is unbalanced.
                    while (ops.TryPeek(out var top2) && top2 is not ParenTok)
                    {
                        output.Add(ops.Pop());
                    }

                    if (!ops.TryPeek(out var maybeOpen) || maybeOpen is not ParenTok { Open: true })
                    {
                        return null;
                    }

                    _ = ops.Pop();
                    break;
            }
        }

        // Operators left at the end are flushed; a "(" still on the stack means a ")" is missing.
        while (ops.TryPop(out var rest))
        {
            if (rest is ParenTok)
            {
                return null;
            }

            output.Add(rest);
        }

        return output;
    }

    /// <summary>
    /// ^ binds tightest, then * / %, and + and - lowest, so "2 + 3 * 4" becomes 2 3 4 * + = 14.
    /// </summary>
    private static int Precedence(char op) => op switch {
        '^' => 3,
        '*' or '/' or '%' => 2,
        _ => 1
    };

    private static bool IsRightAssociative(char op) => op == '^';

    /// <summary>
    /// Numbers are pushed, and each operator pops its right operand first, then its left. An
    /// operator finding fewer than two values, or any count other than one at the end, yields null
    /// with no domain error.
    /// </summary>
    private static double? EvalRpn(List<Tok> rpn, out string? domainError)
    {
        domainError = null;
        var stack = new Stack<double>();
        foreach (var token in rpn)
        {
            if (token is NumTok { Value: var val })
            {
                stack.Push(val);
            }
            else if (token is OpTok { Op: var op })
            {
                if (stack.Count < 2)
                {
                    return null;
                }

                var b = stack.Pop();
                var a = stack.Pop();
                double result;
                switch (op)
                {
                    case '+':
                        result = a + b;
                        break;
                    case '-':
                        result = a - b;
                        break;
                    case '*':
                        result = a * b;
                        break;
                    case '/':
                        // The equality test also catches negative zero.
                        if (b == 0)
                        {
                            domainError = "Division by zero is undefined.";
                            return null;
                        }

                        result = a / b;
                        break;
                    case '%':
                        if (b == 0)
                        {
                            domainError = "Modulo by zero is undefined.";
                            return null;
                        }

                        // This is the C# remainder, whose sign follows the left operand: -7 % 3 =
                        // -1.
                        result = a % b;
                        break;
                    case '^':
                        result = Math.Pow(a, b);
                        // Pow gives NaN for a negative base with a fractional exponent, such as -8
                        // ^ 0.5, and infinity for 0 ^ -1; both are reported as a domain error.
                        if (double.IsNaN(result) || double.IsInfinity(result))
                        {
                            domainError = "That power is undefined.";
                            return null;
                        }

                        break;
                    default:
                        return null;
                }

                stack.Push(result);
            }
        }

        return stack.Count == 1 ? stack.Pop() : null;
    }

    private abstract record Tok;

    private sealed record NumTok(double Value) : Tok;
    private sealed record OpTok(char Op) : Tok;
    private sealed record ParenTok(bool Open) : Tok;
}
