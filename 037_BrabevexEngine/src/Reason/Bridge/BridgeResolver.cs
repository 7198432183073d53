/*
 * Turns a prompt into the bridge edges the store matches. It then either answers "how do I…"
 * questions with the matched CLI tools and code symbols, or appends the matched handles to an
 * existing rationale. Both callers match through Resolve, and a prompt counts as a procedure
 * question when its trimmed, lower-cased text starts with one of the listed prefixes.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate.Bridge;

namespace Brabevex.Engine.Reason.Bridge;

public static class BridgeResolver
{
    public static IReadOnlyList<BridgeEdge> Resolve(Store bridge, string prompt)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(prompt);

        return bridge.MatchPrompt(prompt);
    }

    /// <summary>
    /// Each prefix ends in a space, so a bare "how to" with nothing after it, or "howto…", does not
    /// count as a procedure query.
    /// </summary>
    private static readonly string[] ProcedurePrefixes =
    [
        "how do i ",
        "how to ",
        "how can i ",
        "how do you ",
    ];

    public static bool IsProcedureQuery(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        string normalized = prompt.Trim().ToLowerInvariant();

        foreach (var prefix in ProcedurePrefixes)
        {
            if (normalized.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static string? TryProcedureAnswer(Store bridge, ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);

        if (bridge.IsEmpty || !IsProcedureQuery(prompt))
            return null;

        var matched = Resolve(bridge, prompt);
        if (matched.Count == 0)
            return null;

        // Blank tool ids and symbols are dropped and duplicates removed, keeping first-seen order.
        var tools = matched
            .Select(m => m.ToolId)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var symbols = matched
            .Select(m => m.CodeSymbol)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (tools.Count == 0 && symbols.Count == 0)
            return null;

        // One tool with at most one symbol gives a single sentence: tool "x" with symbol "A.B"
        // yields "Run `x` from the CLI — it is handled by A.B."
        if (tools.Count == 1 && symbols.Count <= 1)
        {
            var tool = tools[0];
            if (symbols.Count == 1)
                return $"Run `{tool}` from the CLI — it is handled by {symbols[0]}.";

            return $"Run `{tool}` from the CLI.";
        }

        // Otherwise all tools, then all symbols, are listed and joined by "; ": two tools and no
        // symbols give "CLI: `a`, `b`".
        var parts = new List<string>();
        if (tools.Count > 0)
            parts.Add("CLI: " + string.Join(", ", tools.Select(t => $"`{t}`")));
        if (symbols.Count > 0)
            parts.Add("symbols: " + string.Join(", ", symbols));

        return "Here's what I can tell you: " + string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// Appends "(bridge: tool1, Symbol.Method)" naming up to three matched handles.
    /// </summary>
    internal static string AnnotateRationale(Store? bridge, string prompt, string rationale)
    {
        if (bridge == null || bridge.IsEmpty)
            return rationale;

        var matched = Resolve(bridge, prompt);
        if (matched.Count == 0)
            return rationale;

        // Each edge is named by its tool, else its symbol, else its concept, and only the first
        // three distinct names are kept.
        var handles = matched
            .Select(h => h.ToolId ?? h.CodeSymbol ?? h.NlConcept)
            .Distinct(StringComparer.Ordinal)
            .Take(3);

        return $"{rationale} (bridge: {string.Join(", ", handles)})";
    }
}
