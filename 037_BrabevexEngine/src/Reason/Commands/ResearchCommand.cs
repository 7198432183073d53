using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// Deliberately go learn about a subject - or read a link - rather than answer about
/// what it already knows. Reached by a lead phrase (<c>what do you know about
/// ...</c>), by the <c>/research</c> command's parameter form, or with a bare URL as the
/// argument. Handing the reading job to the engine makes what it learns traceable and
/// re-runnable instead of being opaque new grammar state.
///
/// This is the one deliberate exception to the engine's self-containment: it reaches the
/// network through <see cref="IAutoResearcher"/> (the engine's research service).
/// </summary>
public static class ResearchCommand
{
    /// <summary>
    /// The parameter hint accepts a subject or a URL; Handle tells them apart with LooksLikeUrl, so
    /// the same argument field serves both forms.
    /// </summary>
    public static ChatCommand Command() => new(
        Slash: "research",
        Title: "Look it up",
        Description: "Go find current information on a subject — or read a link.",
        ArgHint: "<subject or URL>",
        Mutating: false,
        Handler: Handle,
        IntentMatcher: Match);

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        // A whitespace-only argument becomes empty here and gets the ask-for-a-subject reply
        // rather than a lookup.
        string subject = arg.Trim();
        if (subject.Length == 0)
        {
            return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandResearchNoSubject,
                "Tell me a subject to look up, or paste a link."));
        }

        IAutoResearcher? researcher = ctx.Researcher;
        if (researcher is null)
        {
            return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandResearchUnavailable,
                "I can't look things up right now."));
        }

        // Research always gets a tracer, even when the context carries none, so the calls below
        // need no null checks.
        Tracer tracer = ctx.Tracer ?? new Tracer();

        // A bare URL: read that page and fold what it says into existing facts.
        if (LooksLikeUrl(subject))
        {
            string url = Normalize(subject);
            string name = SubjectFromUrl(url);
            int learned = researcher.ResearchUrl(url, name, tracer);
            // Caches are rebuilt even when nothing was learned, so the store always reflects
            // whatever the reader wrote.
            Rebuild(ctx);
            if (learned <= 0)
            {
                return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandResearchNothing,
                    "I couldn't find anything I could use at that link."));
            }
            // Ask about the page's subject so the answer reflects what was just read,
            // and rides the ordinary pipeline from a familiar question shape.
            return CommandOutcome.OfRewrite("what is " + name);
        }

        // The second argument records the command text that prompted this learning pass, e.g.
        // "/research bats".
        researcher.Research(subject, "/research " + subject, tracer);
        Rebuild(ctx);
        return CommandOutcome.OfRewrite("what is " + subject);
    }

    // A learning pass changes what the engine knows; refresh the caches it built earlier
    // so the very next question - including the rewritten one above - sees the new facts.
    private static void Rebuild(CommandContext ctx)
    {
        // Both rebuilds are skipped silently when no maintenance service is present; the rewrite
        // then runs against the caches as they were.
        ctx.Maintenance?.RebuildEntityStore();
        ctx.Maintenance?.RebuildNgramOracle();
    }

    /// <summary>
    /// Whether the argument should be read as a link rather than a subject. Deliberately
    /// conservative: a single token carrying an obvious scheme or host shape only, so an
    /// ordinary subject that happens to contain a dot is never misread.
    /// </summary>
    internal static bool LooksLikeUrl(string s)
    {
        // Any space means prose, so "go to example.com/page" is never treated as a link.
        if (s.Length == 0 || s.Contains(' ')) return false;
        string lower = s.ToLowerInvariant();
        if (lower.StartsWith("http://", StringComparison.Ordinal)
            || lower.StartsWith("https://", StringComparison.Ordinal)
            || lower.StartsWith("www.", StringComparison.Ordinal)) return true;

        // A bare host with a path: "example.com/page".
        int slash = s.IndexOf('/', StringComparison.Ordinal);
        // A slash at index 0 means there is no host before it, so "/page" is not a link.
        if (slash > 0)
        {
            string host = s[..slash];
            // "example./x" is rejected: the host must have a dot and must not end in one.
            return host.Contains('.', StringComparison.Ordinal) && !host.EndsWith('.');
        }
        return false;
    }

    // Give a link without a scheme an https:// one.
    internal static string Normalize(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url
            : "https://" + url;

    // A readable name for a page: what the hit-URL extractor recovers when it can,
    // otherwise the last path segment with separators opened up.
    internal static string SubjectFromUrl(string url)
    {
        string? fromHit = Ingest.SubjectFromHitUrl.TryExtract(url);
        if (!string.IsNullOrEmpty(fromHit)) return fromHit;

        string path = url;
        int scheme = path.IndexOf("://", StringComparison.Ordinal);
        // Only the part after the scheme is split, so "https:" never becomes a segment.
        if (scheme >= 0) path = path[(scheme + 3)..];
        int end = path.IndexOfAny(['?', '#']);
        if (end >= 0) path = path[..end];
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Nothing but separators after the scheme leaves no segment to name, so the whole URL is
        // used as the name.
        if (segments.Length == 0) return url;

        string last = segments[^1];
        // Drop a file extension when there was a host as well: "report.html" is a
        // document, not a subject whose name runs to its extension.
        int dot = last.LastIndexOf('.');
        // A single segment is the host itself, so "example.com" keeps its dot instead of shrinking
        // to "example".
        if (dot > 0 && segments.Length > 1) last = last[..dot];
        string words = last.Replace('_', ' ').Replace('-', ' ').Trim();
        // A segment made only of separators ("__") trims to empty; the host segment is used
        // instead.
        return words.Length > 0 ? words : segments[0];
    }

    // Accept a lead whether or not the user keeps it as their whole prompt: the remainder
    // after the lead is the subject.
    private static string? Match(Brabevex.Engine.Language.ILanguage language, string prompt)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lower = trimmed.ToLowerInvariant();
        // Longest lead first, so a longer lead sharing a prefix with a shorter one is matched in
        // full.
        foreach (string lead in OrderByLengthDesc(language.ResearchLeads))
        {
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                string remainder = trimmed[lead.Length..].Trim();
                // A lead with nothing after it falls through to the next lead, and finally to
                // null, so a bare lead never starts a lookup.
                if (remainder.Length > 0) return remainder;
            }
        }
        return null;
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        var list = items.ToList();
        list.Sort((a, b) => b.Length.CompareTo(a.Length));
        return list;
    }

    private static string Fallback(string template, string ifEmpty) =>
        template.Length > 0 ? template : ifEmpty;
}
