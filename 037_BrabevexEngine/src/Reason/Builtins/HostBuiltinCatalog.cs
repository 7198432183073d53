/*
 * Answers a prompt with the first registered built-in tool whose pattern matches it, and also
 * supports prompts chained with "then", "and then" or "; ". For a chain, each step is run in
 * order, and a number taken from one step's answer can fill words such as "it" or "the result" in
 * the next step. The chained answers are then joined with " Then ". If any step fails, the whole
 * chain fails. TryInvoke then falls back to matching the whole prompt as one request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>
/// Registry of bounded host built-ins (deterministic, closed-form). These are NOT general calculators or
/// open-domain skills — see docs/governance/BOUNDED_HOST_BUILTINS_COMPETENCE.md. The catalog is filtered to the
/// active workspace comp-core policy entries that are EXECUTOR_MODEL with kind `host_builtin`, `implementationRef`
/// `host_builtin:&lt;tool_name&gt;`, and an executable board verdict (<see cref="Policy.CompetenceAdmissionPolicy"/>).
/// </summary>
public sealed class HostBuiltinCatalog
{
    /// <summary>
    /// Built once with the nine tools from CreateDefault; their order there fixes which tool wins
    /// when several could match.
    /// </summary>
    public static HostBuiltinCatalog Default { get; } = CreateDefault();

    private readonly IReadOnlyList<IHostBuiltinTool> _tools;

    public HostBuiltinCatalog(IEnumerable<IHostBuiltinTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // ToList takes a snapshot, so later changes to the caller's sequence do not change which
        // tools are tried.
        _tools = tools.ToList();
    }

    public static HostBuiltinCatalog CreateDefault()
    {
        return new HostBuiltinCatalog(new IHostBuiltinTool[]
        {
            new PuzzleMathBuiltin(),
            new RiddleCommonsBuiltin(),
            new ArithmeticBuiltin(),
            new MathPredicateBuiltin(),
            new GeometryBuiltin(),
            new DateTimeBuiltin(null),
            new StringOpsBuiltin(),
            new UnitConversionBuiltin(),
            new RandomBuiltin(null)
        });
    }

    /// <summary>
    /// Tries several known built-ins. Returns the answer string or null if none matches.
    /// </summary>
    public string? TryInvoke(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // A chain is tried first; if any step fails, the unsplit prompt still gets a chance as a
        // single request below.
        var sequence = TryInvokeSequence(prompt);
        if (sequence is not null)
        {
            return sequence;
        }

        return TryInvokeOne(prompt);
    }

    /// <summary>
    /// Counts consecutive sequence steps handled by bounded built-ins when the prompt
    /// uses "then" / "and then" / ";" chaining.
    /// </summary>
    public int CountSequenceSteps(string prompt)
    {
        // Runs exactly the same step chain as TryInvokeSequence, including invoking the tools, but
        // returns only how many steps succeeded; a single unsplit prompt or any failing step
        // yields 0.
        var steps = SplitSteps(prompt);
        if (steps.Count < 2)
        {
            return 0;
        }

        string? observed = null;
        var n = 0;
        foreach (var step in steps)
        {
            var ans = TryInvokeStep(step, observed);
            if (ans is null)
            {
                return 0;
            }

            n++;
            if (TryExtractPrimaryNumber(ans, out var chained))
            {
                // If a step's answer has no number, the previous observed value is kept for later
                // steps.
                observed = chained;
            }
        }

        return n;
    }

    private string? TryInvokeSequence(string prompt)
    {
        var steps = SplitSteps(prompt);
        if (steps.Count < 2)
        {
            return null;
        }

        var answers = new List<string>(steps.Count);
        string? observed = null;
        foreach (var step in steps)
        {
            var ans = TryInvokeStep(step, observed);
            if (ans is null)
            {
                return null;
            }

            answers.Add(ans.TrimEnd());
            if (TryExtractPrimaryNumber(ans, out var chained))
            {
                observed = chained;
            }
        }

        // For example, answers "2 + 3 = 5" and "5 * 2 = 10" become "2 + 3 = 5 Then 5 * 2 = 10".
        return string.Join(" Then ", answers);
    }

    private string? TryInvokeStep(string clause, string? observedNumber)
    {
        // The clause is tried as written first, so an explicit number in the step beats the
        // carried-over value.
        var ans = TryInvokeOne(clause);
        if (ans is not null)
        {
            return ans;
        }

        if (observedNumber is null)
        {
            return null;
        }

        var bound = BindObservation(clause, observedNumber);
        // Nothing was rewritten, so there is no new text worth retrying; the step fails rather
        // than repeating the same match.
        if (string.Equals(bound, clause, StringComparison.Ordinal))
        {
            return null;
        }

        return TryInvokeOne(bound);
    }

    private string? TryInvokeOne(string prompt)
    {
        foreach (var tool in _tools)
        {
            if (tool.TryMatch(prompt, out var match))
            {
                // The first tool whose TryMatch succeeds answers, even if its Invoke returns a
                // refusal text; later tools are not consulted.
                return tool.Invoke(match);
            }
        }

        return null;
    }

    /// <summary>
    /// Rewrites explicit observation anaphora so the next step consumes the prior step's observed value.
    /// Conservative: only bounded phrases ("the result", "it", "that", …) — never guesses missing numbers.
    /// </summary>
    internal static string BindObservation(string clause, string observedNumber)
    {
        ArgumentNullException.ThrowIfNull(clause);
        ArgumentNullException.ThrowIfNull(observedNumber);

        var s = clause;
        // Multi-word phrases are replaced before the bare pronouns, so "that result" becomes "45"
        // rather than "45 result". For example, "double it" with observed "45" becomes "double
        // 45".
        foreach (var phrase in new[]
                 {
                     "the previous result",
                     "the previous answer",
                     "that result",
                     "this result",
                     "that number",
                     "this number",
                     "that answer",
                     "this answer",
                     "the result",
                     "the answer"
                 })
        {
            s = ReplacePhraseIgnoreCase(s, phrase, observedNumber);
        }

        s = ReplaceStandaloneTokenIgnoreCase(s, "that", observedNumber);
        s = ReplaceStandaloneTokenIgnoreCase(s, "it", observedNumber);
        s = ReplaceStandaloneTokenIgnoreCase(s, "this", observedNumber);
        return s;
    }

    internal static bool TryExtractPrimaryNumber(string answer, out string number)
    {
        // The out value is empty whenever false is returned.
        number = "";
        if (string.IsNullOrWhiteSpace(answer))
        {
            return false;
        }

        // Prefer the last "=" segment ("… = 45").
        var eq = answer.LastIndexOf('=');
        // With no "=", the whole answer is scanned. For example, "6 * 7 = 42." gives tail " 42.",
        // and the first number found there wins.
        var tail = eq >= 0 ? answer[(eq + 1)..] : answer;
        for (var i = 0; i < tail.Length; i++)
        {
            var c = tail[i];
            // A '-' counts only when a digit follows, so a hyphen or a binary minus before a space
            // is skipped.
            if (!char.IsDigit(c) && !(c == '-' && i + 1 < tail.Length && char.IsDigit(tail[i + 1])))
            {
                continue;
            }

            var start = i;
            i++;
            while (i < tail.Length && char.IsDigit(tail[i]))
            {
                i++;
            }

            // A '.' is taken as a decimal point only when a digit follows, so the sentence-ending
            // period in "42." is left out and the result is "42".
            if (i < tail.Length && tail[i] == '.' && i + 1 < tail.Length && char.IsDigit(tail[i + 1]))
            {
                i++;
                while (i < tail.Length && char.IsDigit(tail[i]))
                {
                    i++;
                }
            }

            var candidate = tail[start..i];
            if (double.TryParse(
                    candidate,
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                number = candidate;
                return true;
            }
        }

        return false;
    }

    private static string ReplacePhraseIgnoreCase(string text, string phrase, string replacement)
    {
        var sb = new StringBuilder(text.Length);
        var idx = 0;
        while (idx < text.Length)
        {
            var hit = text.IndexOf(phrase, idx, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
            {
                sb.Append(text.AsSpan(idx));
                break;
            }

            // A hit counts only at word boundaries: letters or digits on either side reject it, so
            // "it" inside "split" is left alone.
            var leftOk = hit == 0 || !char.IsLetterOrDigit(text[hit - 1]);
            var end = hit + phrase.Length;
            var rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (leftOk && rightOk)
            {
                sb.Append(text.AsSpan(idx, hit - idx));
                sb.Append(replacement);
                idx = end;
            }
            else
            {
                // On a rejected hit, the text is copied through the hit's first character and the
                // search resumes one character later, so overlapping later hits are still found.
                sb.Append(text.AsSpan(idx, hit - idx + 1));
                idx = hit + 1;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses the same boundary and resume logic as ReplacePhraseIgnoreCase, applied to a single
    /// pronoun.
    /// </summary>
    private static string ReplaceStandaloneTokenIgnoreCase(string text, string token, string replacement)
    {
        var sb = new StringBuilder(text.Length);
        var idx = 0;
        while (idx < text.Length)
        {
            var hit = text.IndexOf(token, idx, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
            {
                sb.Append(text.AsSpan(idx));
                break;
            }

            var leftOk = hit == 0 || !char.IsLetterOrDigit(text[hit - 1]);
            var end = hit + token.Length;
            var rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (leftOk && rightOk)
            {
                sb.Append(text.AsSpan(idx, hit - idx));
                sb.Append(replacement);
                idx = end;
            }
            else
            {
                sb.Append(text.AsSpan(idx, hit - idx + 1));
                idx = hit + 1;
            }
        }

        return sb.ToString();
    }

    private static List<string> SplitSteps(string prompt)
    {
        var s = prompt.Trim();
        if (s.Length == 0)
        {
            return new List<string>();
        }

        var separators = new[] { " and then ", " then ", "; " };
        foreach (var sep in separators)
        {
            // A separator must appear after position 0, so the first step can never be empty. Any
            // separator found then triggers splitting on all separators.
            if (s.IndexOf(sep, StringComparison.OrdinalIgnoreCase) <= 0)
            {
                continue;
            }

            var parts = new List<string>();
            var rest = s;
            while (true)
            {
                var cut = -1;
                string? usedSep = null;

                // The earliest separator in the remaining text is cut first. " and then " starts
                // four characters before the " then " inside it, so it wins and no stray "and" is
                // left behind. For example, "add 2 and 3 and then double it" splits into "add 2
                // and 3" and "double it".
                foreach (var candidate in separators)
                {
                    var at = rest.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
                    if (at > 0 && (cut < 0 || at < cut))
                    {
                        cut = at;
                        usedSep = candidate;
                    }
                }

                if (cut < 0 || usedSep is null)
                {
                    if (rest.Trim().Length > 0)
                    {
                        parts.Add(rest.Trim());
                    }

                    break;
                }

                var left = rest[..cut].Trim();
                parts.Add(left);
                // Only the text after the separator is searched next, so a step that itself starts
                // with a separator word keeps it.
                rest = rest[(cut + usedSep.Length)..];
            }

            if (parts.Count >= 2)
            {
                return parts;
            }
        }

        return new List<string>();
    }

    /// <summary>
    /// Exposes the list built in the constructor, in trial order.
    /// </summary>
    public IReadOnlyList<IHostBuiltinTool> Tools => _tools;
}
