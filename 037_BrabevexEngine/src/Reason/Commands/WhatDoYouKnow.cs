/*
 * Answers requests to share what the engine knows about one or more subjects, reached through
 * /whatdoyouknow or a prose prompt that begins with a knowledge-query lead. Match finds the lead,
 * strips a trailing phrase, checks that enough entities extract, and returns the remainder as the
 * argument for Handle. Handle extracts the entities again and chooses a path by how many it gets.
 * One subject, or a pair with no direct edge, is rewritten into a "what is" or "compare" question.
 * Other cases answer directly from candidate-key lookups against the grammar, using language
 * templates with English fallbacks.
 */
using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// The read-a-subject answer pass. With no entity in the argument it asks for a subject.
/// One entity defers to the grounded "what is" pipeline; two entities run
/// <see cref="EntityRelator"/> to surface direct edges between them (falling back to a
/// comparison); three or more list the traits they all share.
/// </summary>
public static class WhatDoYouKnow
{
    public static ChatCommand Command() => new(
        Slash: "whatdoyouknow",
        Title: "What I know",
        Description: "Share what I know about a subject — or how two are related.",
        ArgHint: "<subjects…>",
        Mutating: false,
        Handler: Handle,
        IntentMatcher: Match);

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        // At most four entities are extracted.
        IReadOnlyList<string> entities = EntityListExtractor.Extract(ctx.Language, arg).Take(4).ToList();
        // Match's entity check is not carried over, so the count is decided again here; three or
        // four entities both go to the default branch.
        switch (entities.Count)
        {
            case 0: return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandWhatDoYouKnowEmpty,
                "Tell me a subject and I'll share what I know."));
            case 1: return CommandOutcome.OfRewrite("what is " + entities[0]);
            case 2: return Relate(ctx, entities[0], entities[1]);
            default: return CommonThread(ctx, entities);
        }
    }

    // Three or more: the traits every named subject shares, from each subject's
    // candidate keys.
    private static CommandOutcome CommonThread(CommandContext ctx, IReadOnlyList<string> entities)
    {
        // Candidate sets keep the order in which the subjects were named and are passed to
        // CommonTraits together as one list.
        var candidateSets = entities
            .Select<string, IReadOnlyCollection<string>>(e => Brabevex.Engine.Compare.ReasonerKeys.SubjectCandidateKeys(
                e, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams))
            .ToList();
        IReadOnlyList<EntityRelator.SharedTrait> shared =
            EntityRelator.CommonTraits(ctx.Grammar, candidateSets);
        if (shared.Count == 0)
        {
            return CommandOutcome.OfAnswer(Fallback(ctx.Language.CommandNoCommonThread,
                "I don't know of anything that connects all of them."));
        }
        // Only the first five shared traits are named, in the order CommonTraits returned them;
        // the template receives the joined list as {0}.
        string names = string.Join(", ", shared.Take(5).Select(t => t.ObjectSurface));
        string lead = ctx.Language.CommandCommonThread;
        return CommandOutcome.OfAnswer(lead.Length > 0
            ? string.Format(CultureInfo.InvariantCulture, lead, names)
            : "What they all share: " + names + ".");
    }

    private static CommandOutcome Relate(CommandContext ctx, string a, string b)
    {
        var keysA = Brabevex.Engine.Compare.ReasonerKeys.SubjectCandidateKeys(
            a, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);
        var keysB = Brabevex.Engine.Compare.ReasonerKeys.SubjectCandidateKeys(
            b, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);
        EntityRelator.Result result = EntityRelator.Relate(ctx.Grammar, keysA, keysB);
        // With no direct edge between the two subjects, the pair becomes a compare question, so
        // the comparison path answers instead of an empty reply.
        if (result.DirectEdges.Count == 0)
        {
            return CommandOutcome.OfRewrite($"compare {a} and {b}");
        }

        // At most three edges are used, each rendered as its own sentence and joined by single
        // spaces; without a CommandConnectionLead template, these sentences are the whole answer.
        string body = string.Join(' ', result.DirectEdges.Take(3)
            .Select(e => RenderEdge(ctx.Language, e)));
        string lead = ctx.Language.CommandConnectionLead;
        return CommandOutcome.OfAnswer(lead.Length > 0
            ? string.Format(CultureInfo.InvariantCulture, lead, body)
            : body);
    }

    private static string RenderEdge(Brabevex.Engine.Language.ILanguage language, EntityRelator.Edge edge)
    {
        string subject = TitleCase(edge.SubjectSurface);
        // The verb stays as stored when the language reports plural agreement for the subject
        // surface; otherwise it is inflected for the third person. Only the subject and object are
        // title-cased.
        string predicate = language.TakesPluralAgreement(edge.SubjectSurface) ? edge.Verb : language.PresentTenseThirdPerson(edge.Verb);
        string obj = TitleCase(edge.ObjectSurface);
        return $"{subject} {predicate} {obj}.";
    }

    // ---- matching ----------------------------------------------------------

    // A knowledge-query lead is matched as a prefix; the remainder must still extract at
    // least one entity (two after a "how" lead), so skill talk isn't hijacked.
    private static string? Match(Brabevex.Engine.Language.ILanguage language, string prompt)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lower = trimmed.ToLowerInvariant();
        foreach (string lead in OrderByLengthDesc(language.KnowledgeQueryLeads))
        {
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                // The remainder is cut from the original-case text at the lead's length, so
                // subjects keep their capitals. Leads match only when the language lists them in
                // lower case.
                string remainder = StripTrailer(
                    language,
                    trimmed[lead.Length..].Trim());
                IReadOnlyList<string> entities = EntityListExtractor.Extract(language, remainder, 4);
                int minEntities = lead.StartsWith("how", StringComparison.Ordinal) ? 2 : 1;
                // When too few entities extract, the loop goes on to shorter leads instead of
                // returning null at once.
                if (entities.Count >= minEntities) return remainder;
            }
        }
        return null;
    }

    /// <summary>Strips one trailing phrase from the language's knowledge-query trailers,
    /// longest first.</summary>
    private static string StripTrailer(Brabevex.Engine.Language.ILanguage language, string region)
    {
        string lower = region.ToLowerInvariant();
        foreach (string trailer in OrderByLengthDesc(language.KnowledgeQueryTrailers))
        {
            if (lower.EndsWith(trailer, StringComparison.Ordinal))
            {
                // Only the longest matching trailer is removed, cut by its length from the
                // original-case region.
                return region[..(region.Length - trailer.Length)].Trim();
            }
        }
        return region;
    }

    private static string TitleCase(string surface)
    {
        // Empty entries are dropped, so every part has a first character to upper-case, and runs
        // of spaces collapse to one.
        var parts = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
        }
        return string.Join(' ', parts);
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        var list = items.ToList();
        // Longer entries come first, so a lead or trailer wins over a shorter one that it contains
        // at the same end. The sort works on a copy, so the language's list keeps its order.
        list.Sort((a, b) => b.Length.CompareTo(a.Length));
        return list;
    }

    private static string Fallback(string template, string ifEmpty) =>
        template.Length > 0 ? template : ifEmpty;
}
