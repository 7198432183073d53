using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// Provenance in one step: Brabevex records where every article it has ingested came
/// from (each article carries a source). This command gathers a subject's facts the
/// same grounded way the comparison commands do and lists the distinct sources that
/// back them.
///
/// Read-only: it answers directly and learns nothing.
/// </summary>
public static class SourcesCommand
{
    /// <summary>Cap on distinct sources listed, so a heavily researched subject can't
    /// turn into a page-length enumeration.</summary>
    private const int MaxSources = 6;

    public static ChatCommand Command() => new(
        Slash: "sources",
        Title: "Sources",
        Description: "Show where what I know about a subject comes from.",
        ArgHint: "[subject]",
        Mutating: false,
        Handler: Handle,
        IntentMatcher: Match);

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        string subject = arg.Trim();
        if (subject.Length == 0)
        {
            // Bare form: default to the topic the conversation is on.
            subject = CurrentSubject(ctx.Session) ?? string.Empty;
        }
        if (subject.Length == 0)
        {
            return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandSourcesNoSubject,
                "Tell me a subject and I'll show you where I learned about it."));
        }

        SubjectFacts facts = SubjectGather.Gather(
            new SubjectGather.Context(ctx.Grammar, ctx.Vocab, ctx.Compounds,
                                      ctx.Entities, ctx.Articles, ctx.Ngrams),
            subject, Array.Empty<string>());
        var sources = DistinctSources(ctx, facts);

        if (sources.Count == 0)
        {
            string tmpl = ctx.Language.CommandSourcesEmpty;
            return CommandOutcome.OfAnswer(tmpl.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, tmpl, facts.Display)
                : "I don't have any sources on " + facts.Display + " yet.");
        }
        string list = string.Join(", ", sources);
        string lead = ctx.Language.CommandSourcesLead;
        return CommandOutcome.OfAnswer(lead.Length > 0
            ? string.Format(CultureInfo.InvariantCulture, lead, facts.Display, list)
            : $"Here's where what I know about {facts.Display} comes " +
              $"from: {list}.");
    }

    // Distinct non-empty article sources across the subject's grounded records,
    // in record order, capped.
    private static IReadOnlyList<string> DistinctSources(CommandContext ctx, SubjectFacts facts)
    {
        // Sources differing only in case count as one; the first spelling seen is the one listed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outList = new List<string>();
        foreach (var record in facts.Records)
        {
            // A record whose article is missing or has no source is skipped rather than listed as
            // blank.
            string? source = ctx.Articles.Get(record.ArticleId)?.Source;
            if (string.IsNullOrWhiteSpace(source)) continue;
            if (seen.Add(source))
            {
                outList.Add(source);
                // Stops at MaxSources (6) distinct sources, so later records are never looked up.
                if (outList.Count >= MaxSources) break;
            }
        }
        return outList;
    }

    private static string? CurrentSubject(Session session)
    {
        if (!string.IsNullOrWhiteSpace(session.LastResolvedSubject))
        {
            return session.LastResolvedSubject;
        }
        var topics = session.RecentTopics;
        // The most recent topic is the last one in the list.
        return topics.Count > 0 ? topics[^1] : null;
    }

    // Accept a lead and attach the remainder as the parameter ("sources of bats");
    // a bare whole-prompt phrase is the parameterless form handled by Handle.
    private static string? Match(Brabevex.Engine.Language.ILanguage language, string prompt)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lower = trimmed.ToLowerInvariant();
        foreach (string lead in OrderByLengthDesc(language.SourceQueryLeads))
        {
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                string remainder = trimmed[lead.Length..].Trim();
                // A lead with a subject after it wins over an exact bare phrase, since leads are
                // tried first.
                if (remainder.Length > 0) return remainder;
            }
        }
        foreach (string phrase in language.SourceQueryPhrases)
        {
            // The bare phrase must equal the lowercased prompt exactly, so phrases must be stored
            // in lower case.
            if (lower.Equals(phrase, StringComparison.Ordinal)) return string.Empty;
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
