/*
 * Answers code-structure questions from the code-graph store: who calls a symbol, what implements
 * it, and where it is defined. Each cited location is shown as a numbered superscript. Try returns
 * null for an empty store or a prompt the language frontend cannot parse; otherwise it dispatches
 * the parsed query to one of three answer methods. Callers and implementers come from resolving
 * the symbol to keys that appear as fact objects and then querying reverse facts. Definitions
 * resolve keys that appear as subjects and then query forward DefinesIn facts. Each reply lists at
 * most eight citations, and a query with no facts yields null.
 */
namespace Brabevex.Engine.Reason.Pipeline;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Tracing;

/// <summary>
/// Stage 3b in <see cref="Entry.Prompt"/>: code-structure queries
/// (callers / implementers / definition) → cited replies. digest-fact-lesson.
/// </summary>
public static class CodeQueryStage
{
    /// <summary>Lifted-state bundle for code query.</summary>
    /// <param name="Code">Code-graph store.</param>
    /// <param name="Language">Active language frontend.</param>
    public sealed record Context(Store Code, ILanguage Language);

    /// <summary>Stage 3b — code-structure queries; then yield.</summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        // An empty graph ends the stage before the frontend parses anything.
        if (ctx.Code.IsEmpty)
        {
            return null;
        }

        CodeStructureQuery? query = ctx.Language.ParseCodeStructureQuery(prompt);
        if (query is null)
        {
            return null;
        }

        // The trace names the record type, e.g. Calls, even when the graph then yields no answer.
        tracer.Record(TraceKind.Inference, "stage 3b: code query parsed: " + query.GetType().Name);

        string? answer = Answer(ctx, query);
        if (answer is not null)
        {
            tracer.Record(TraceKind.Inference, "stage 3b hit (code graph)");
        }

        // Null here means the query parsed but no fact matched, so later stages still see the
        // prompt.
        return answer;
    }

    /// <summary>Extract the symbol operand of a code-structure query, or <c>null</c> when the prompt is not one (narration helper).</summary>
    public static string? SymbolFromPrompt(ILanguage language, string prompt)
    {
        // Needs no graph, only the parser, so it works even when the store is empty.
        CodeStructureQuery? query = language.ParseCodeStructureQuery(prompt);
        return query switch
        {
            CodeStructureQuery.Calls c => c.Symbol,
            CodeStructureQuery.Implements i => i.Symbol,
            CodeStructureQuery.Defines d => d.Symbol,
            _ => null,
        };
    }

    /// <summary>
    /// An unknown query kind yields null, which Try treats as a miss.
    /// </summary>
    private static string? Answer(Context ctx, CodeStructureQuery query) => query switch
    {
        CodeStructureQuery.Calls c => AnswerCalls(ctx, c.Symbol),
        CodeStructureQuery.Implements impl => AnswerImplements(ctx, impl.Symbol),
        CodeStructureQuery.Defines d => AnswerDefines(ctx, d.Symbol),
        _ => null,
    };

    private static string? AnswerCalls(Context ctx, string symbol)
    {
        List<CodeFact> facts = CollectReverse(ctx.Code, symbol, CodeRelation.Calls);
        if (facts.Count == 0)
        {
            return null;
        }

        return RenderCallerList(symbol, facts);
    }

    private static string? AnswerImplements(Context ctx, string symbol)
    {
        List<CodeFact> facts = CollectReverse(ctx.Code, symbol, CodeRelation.Implements);
        if (facts.Count == 0)
        {
            return null;
        }

        return RenderImplementerList(symbol, facts);
    }

    private static string? AnswerDefines(Context ctx, string symbol)
    {
        // Forward resolution gathers keys used as fact subjects. Each key's DefinesIn facts are
        // appended with no deduplication, so several matching keys can each add definition sites.
        List<string> keys = ResolveSymbolKeys(ctx.Code, symbol, forward: true);
        List<CodeFact> facts = new();
        foreach (string k in keys)
        {
            facts.AddRange(ctx.Code.Query(k, CodeRelation.DefinesIn));
        }

        if (facts.Count == 0)
        {
            return null;
        }

        return RenderDefinition(symbol, facts);
    }

    private static List<CodeFact> CollectReverse(
        Store store, string symbol, CodeRelation relation)
    {
        List<CodeFact> result = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> keys = ResolveSymbolKeys(store, symbol, forward: false);
        foreach (string k in keys)
        {
            foreach (CodeFact f in store.QueryReverse(k, relation))
            {
                // Facts are deduplicated by subject, source file and start line. A caller reached
                // through two resolved keys, e.g. Run and App.Worker.Run, is listed once.
                string sig = $"{f.Subject}|{f.SourceFile}|{f.StartLine}";
                if (seen.Add(sig))
                {
                    result.Add(f);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves <paramref name="symbol"/> against real symbol keys in the graph (exact,
    /// then dotted suffix <c>.symbol</c>). Crawler keys are <c>File.Type.Method</c>.
    /// </summary>
    internal static List<string> ResolveSymbolKeys(
        Store store, string symbol, bool forward)
    {
        List<string> keys = new();
        HashSet<string> seen = new(StringComparer.Ordinal);

        // Keeps first-seen order and drops empty keys and repeats.
        void Add(string key)
        {
            if (key.Length > 0 && seen.Add(key))
            {
                keys.Add(key);
            }
        }

        if (forward)
        {
            // The exact lookup runs first, so exact matches lead the list. The scan that follows
            // adds dotted-suffix matches by walking every fact in the store.
            foreach (CodeFact f in store.Query(symbol))
            {
                Add(f.Subject);
            }

            foreach (CodeFact f in store.Facts)
            {
                if (SymbolMatches(symbol, f.Subject))
                {
                    Add(f.Subject);
                }
            }
        }
        else
        {
            // In reverse mode keys come from fact objects, the side that callers and implementers
            // point at.
            foreach (CodeFact f in store.QueryReverse(symbol))
            {
                Add(f.Object);
            }

            foreach (CodeFact f in store.Facts)
            {
                if (SymbolMatches(symbol, f.Object))
                {
                    Add(f.Object);
                }
            }
        }

        return keys;
    }

    private static bool SymbolMatches(string query, string key)
    {
        // A suffix match needs a dot boundary and is case-sensitive. Run matches App.Worker.Run
        // but not App.Worker.PreRun.
        return string.Equals(query, key, StringComparison.Ordinal)
            || key.EndsWith("." + query, StringComparison.Ordinal);
    }

    private static string RenderCallerList(
        string symbol, IReadOnlyList<CodeFact> facts)
    {
        // The first fact's object names the symbol. A suffix query Run resolved to App.Worker.Run
        // is shown as "App.Worker.Run (matching Run)"; if several keys matched, only the first is
        // named.
        string canonical = facts[0].Object;
        string symDisplay = symbol.Equals(canonical, StringComparison.Ordinal)
            ? canonical
            : $"{canonical} (matching {symbol})";
        List<string> names = new();
        // Citations are numbered from 1 and capped at eight, but the one-versus-many wording uses
        // the full fact count.
        for (int i = 0; i < facts.Count && i < 8; i++)
        {
            names.Add(FormatFactCitation(facts[i].Subject, facts[i], i + 1));
        }

        return (facts.Count == 1 ? $"One caller of {symDisplay}: " : $"These call {symDisplay}: ")
            + LocationStage.JoinEnglishList(names) + ".";
    }

    private static string RenderImplementerList(
        string symbol, IReadOnlyList<CodeFact> facts)
    {
        string canonical = facts[0].Object;
        string symDisplay = symbol.Equals(canonical, StringComparison.Ordinal)
            ? canonical
            : $"{canonical} (matching {symbol})";
        List<string> names = new();
        for (int i = 0; i < facts.Count && i < 8; i++)
        {
            names.Add(FormatFactCitation(facts[i].Subject, facts[i], i + 1));
        }

        return (facts.Count == 1
                ? $"One type implements {symDisplay}: "
                : $"These implement {symDisplay}: ")
            + LocationStage.JoinEnglishList(names) + ".";
    }

    private static string RenderDefinition(string symbol, IReadOnlyList<CodeFact> facts)
    {
        // Definitions take the subject, since DefinesIn facts are keyed forward by the symbol.
        string canonical = facts[0].Subject;
        string symDisplay = symbol.Equals(canonical, StringComparison.Ordinal)
            ? canonical
            : $"{canonical} (matching {symbol})";

        if (facts.Count == 1)
        {
            return $"{symDisplay} is defined in "
                + FormatFactCitation($"{facts[0].SourceFile}:{facts[0].StartLine}", facts[0], 1) + ".";
        }

        StringBuilder sb = new();
        sb.Append($"{symDisplay} is defined in ");
        List<string> parts = new();
        for (int i = 0; i < facts.Count && i < 8; i++)
        {
            parts.Add(FormatFactCitation($"{facts[i].SourceFile}:{facts[i].StartLine}", facts[i], i + 1));
        }

        sb.Append(LocationStage.JoinEnglishList(parts));
        sb.Append('.');
        return sb.ToString();
    }

    /// <summary>
    /// The display string is the visible text. The file:line location goes into an HTML-escaped
    /// title attribute, and n is the bracketed number. InvariantCulture keeps the number free of
    /// culture-specific formatting.
    /// </summary>
    private static string FormatFactCitation(string display, CodeFact fact, int n)
    {
        string loc = $"{fact.SourceFile}:{fact.StartLine}";
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}<sup title=\"{1}\">[{2}]</sup>",
            display,
            ParagraphHelpers.HtmlAttrEscape(loc),
            n);
    }
}
