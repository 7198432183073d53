using System.Globalization;
using Brabevex.Engine.Reason.Brainstorm;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// <c>/brainstorm &lt;subject&gt; [--panel &lt;braintrust&gt;]</c> — a single
/// thin built-in over the engine's <see cref="BrainstormOrchestrator"/>, so every
/// chat channel reaches it through the same command surface.
/// </summary>
public static class BrainstormCommand
{
    /// <summary>The default panel; override with <c>--panel</c>.</summary>
    private const string DefaultPanel = "generalist";

    /// <summary>The registered <c>/brainstorm</c> command.</summary>
    public static ChatCommand Command() => new(
        Slash: "brainstorm",
        Title: "Brainstorm",
        Description: "Think a subject through from several perspectives at once.",
        ArgHint: "<subject> [--panel generalist|investment|critical|scientific]",
        Mutating: false,
        Handler: Handle,
        IntentMatcher: Match);

    /// <summary>
    /// Handler. An empty subject resolves the active thread's subject off the
    /// session.
    /// </summary>
    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        // The subject from the argument wins. The session's subject is used only when the argument
        // leaves none, for example when only "--panel x" is given.
        var (subject, panel) = Parse(arg);
        if (subject.Length == 0)
            subject = CurrentSubject(ctx.Session) ?? string.Empty;
        if (subject.Length == 0)
            return CommandOutcome.OfAnswer(Fallback(
                ctx.Language.CommandBrainstormNoSubject,
                "Tell me what you'd like me to think through."));

        var bstCtx = new BrainstormContext(
            ctx.Vocab, ctx.Grammar, ctx.Articles, ctx.Compounds, ctx.Entities, ctx.Ngrams,
            ctx.FactStrengths ?? new(), ctx.Language, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        var braintrust = BraintrustSelector.Resolve(panel, bstCtx, subject);
        var tracer = ctx.Tracer ?? new Brabevex.Engine.Tracing.Tracer();
        // When a researcher is present, up to 3 rounds of research are run. Otherwise only the
        // facts already held are used.
        var selection = ctx.Researcher is { } researcher
            ? BrainstormOrchestrator.SelectWithResearch(
                bstCtx, subject, braintrust, researcher, ctx.Maintenance, tracer,
                perLensLimit: 6)
            : BrainstormOrchestrator.Select(bstCtx, subject, braintrust, perLensLimit: 6, tracer);
        // With zero facts, no panel output is built and LastBrainstorm keeps its previous value.
        if (selection.FactsConsidered == 0)
            return CommandOutcome.OfAnswer(string.Format(
                CultureInfo.InvariantCulture,
                Fallback(ctx.Language.CommandBrainstormEmpty, "I don't know enough about {0} yet to convene a panel."),
                subject));

        var briefing = BrainstormMerge.Merge(bstCtx, selection, maxAgreements: 6, maxContradictions: 4);
        // The breakdown is stored with a per-person limit of 4, while the composed answer allows
        // up to 6 items per person.
        ctx.Session.LastBrainstorm = BrainstormBreakdownBuilder.Build(
            bstCtx, selection, briefing, perspectiveLimit: 4);
        var answer = BrainstormCompose.Compose(bstCtx, briefing, agreementLimit: 6);
        var ambiguityNote = BrainstormDiagnostics.AmbiguityNote(bstCtx, subject);
        // The ambiguity note is placed on its own line before the answer.
        if (ambiguityNote is { Length: > 0 })
            answer = ambiguityNote + "\n" + answer;
        return CommandOutcome.OfAnswer(answer);
    }

    /// <summary>
    /// Split <c>&lt;subject&gt; [--panel &lt;name&gt;]</c>. Either order; a missing
    /// panel flag falls back to <see cref="DefaultPanel"/>; the token right after
    /// a panel flag (or the value after <c>--panel=</c>) is taken as the braintrust id.
    /// </summary>
    internal static (string Subject, string Panel) Parse(string arg)
    {
        var tokens = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var subject = new List<string>(tokens.Length);
        var panel = DefaultPanel;

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (IsPanelFlag(token))
            {
                // A panel flag at the end with no value is dropped, and the default panel stays in
                // force.
                if (i + 1 < tokens.Length)
                    panel = tokens[++i];
                continue;
            }
            var eq = token.IndexOf('=');
            // eq > 0 excludes tokens that start with "=". "--panel=" with nothing after it keeps
            // the current panel.
            if (eq > 0 && IsPanelFlag(token[..eq]))
            {
                var value = token[(eq + 1)..];
                if (value.Length > 0)
                    panel = value;
                continue;
            }
            subject.Add(token);
        }

        // Repeated spaces collapse to one, and a later panel flag overrides an earlier one.
        return (string.Join(' ', subject), panel);
    }

    private static bool IsPanelFlag(string token)
        => token.Equals("--panel", StringComparison.OrdinalIgnoreCase)
        || token.Equals("--braintrust", StringComparison.OrdinalIgnoreCase)
        || token.Equals("-p", StringComparison.OrdinalIgnoreCase);

    /// <summary>The session's active subject, if any (last resolved subject, else the most recent topic).</summary>
    private static string? CurrentSubject(Session session)
    {
        if (!string.IsNullOrWhiteSpace(session.LastResolvedSubject))
            return session.LastResolvedSubject;
        var recent = session.RecentTopics;
        return recent.Count > 0 ? recent[^1] : null;
    }

    /// <summary>
    /// Recognize "brainstorm &lt;subject&gt;" chat-side through the language's
    /// brainstorm leads, longest lead first. Yields the subject, or <c>null</c>
    /// when no lead matches with a non-empty subject after it.
    /// </summary>
    private static string? Match(Brabevex.Engine.Language.ILanguage language, string prompt)
    {
        var trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        var lower = trimmed.ToLowerInvariant();
        // Longer leads are tried first so that "brainstorm about x" is not cut by the shorter lead
        // "brainstorm".
        foreach (var lead in OrderByLengthDesc(language.BrainstormLeads))
        {
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                // The lead is matched on the lowercased text, but the subject is sliced from the
                // original. This assumes lowercasing keeps the length the same.
                var subject = trimmed[lead.Length..].Trim();
                if (subject.Length > 0) return subject;
            }
        }
        return null;
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        // The list is sorted as a copy, so the language's own list is never reordered.
        var copy = new List<string>(items);
        copy.Sort((a, b) => b.Length.CompareTo(a.Length));
        return copy;
    }

    private static string Fallback(string template, string ifEmpty)
        => template is { Length: > 0 } ? template : ifEmpty;
}
