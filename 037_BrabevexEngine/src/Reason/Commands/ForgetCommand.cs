namespace Brabevex.Engine.Reason.Commands;

using System;
using System.Collections.Generic;
using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>
/// Admin-only and mutating, so it runs only after confirmation, through ExecuteConfirmed.
/// </summary>
public static class ForgetCommand
{
    public static ChatCommand Command() => new(
        Slash: "forget",
        Title: "Forget a subject",
        Description: "Remove what I know about a subject (administrators only).",
        ArgHint: "<subject>",
        Mutating: true,
        Handler: Handle,
        IntentMatcher: null,
        AdminOnly: true,
        ConfirmPrompt: "This will permanently remove what I know about {0}. Want me to go ahead? (yes/no)");

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        var raw = arg.Trim();
        if (raw.Length == 0)
        {
            return CommandOutcome.OfAnswer(
                Fallback(ctx.Language.CommandForgetNoSubject, "Tell me a subject to forget."));
        }

        // A subject can have several candidate keys, and records under any of them are removed.
        var keys = ReasonerKeys.SubjectCandidateKeys(raw, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);
        var keySet = new HashSet<string>(keys, StringComparer.Ordinal);
        var removed = ctx.Grammar.RemoveRecords(r => keySet.Contains(r.Subj.Key()));
        // Nothing matched: no derived store, article or tombstone is touched.
        if (removed.Count == 0)
        {
            return CommandOutcome.OfAnswer(
                Format(ctx.Language.CommandForgetEmpty, "I don't have anything about {0} to forget.", raw));
        }

        // Retract the derived rows tied to each evicted fact: the grammar
        // store is now empty of them.
        if (ctx.FactStrengths is not null)
        {
            foreach (var gone in removed)
            {
                // Strength rows are keyed per fact, so they are removed one by one from the
                // returned records.
                ctx.FactStrengths.Remove(FactEdgeKey.Of(ctx.Language, gone));
            }
        }
        if (ctx.Quantities is not null)
        {
            // Quantities are keyed by subject, so every candidate key is cleared even if it
            // matched no record.
            foreach (var key in keySet)
            {
                ctx.Quantities.RemoveSubject(key);
            }
        }

        // Evict the parent Articles backing those facts and forget their
        // sources, so grammar and article stores stay in sync.
        var orphanedArticles = new HashSet<uint>();
        foreach (var gone in removed)
        {
            // Article id 0 marks a fact with no backing article.
            if (gone.ArticleId != 0u)
            {
                orphanedArticles.Add(gone.ArticleId);
            }
        }
        // Articles still backing facts that remain in the grammar store are kept.
        foreach (var r in ctx.Grammar.Records)
        {
            orphanedArticles.Remove(r.ArticleId);
        }
        if (ctx.SeenSources is not null)
        {
            // Sources are read before the articles are removed, because Get must still find them.
            foreach (var articleId in orphanedArticles)
            {
                var article = ctx.Articles.Get(articleId);
                if (article is not null && article.Source.Length > 0)
                {
                    ctx.SeenSources.Remove(article.Source);
                }
            }
        }
        // Only articles that back no remaining fact are removed.
        foreach (var articleId in orphanedArticles)
        {
            ctx.Articles.Remove(articleId);
        }

        // Rebuild named-entity membership and the lexical oracle from the
        // grammar store that now lacks them.
        ctx.Maintenance?.RebuildEntityStore();
        ctx.Maintenance?.RebuildNgramOracle();

        // Record the deletion with its subject and fact count.
        ctx.ForgetTombstones?.Record(raw, removed.Count, 0L);

        var done = ctx.Language.CommandForgetDone;
        return CommandOutcome.OfAnswer(done.Length > 0
            ? string.Format(CultureInfo.InvariantCulture, done, raw, removed.Count)
            : $"Done — I've forgotten what I knew about {raw} ({removed.Count} fact(s)).");
    }

    private static string Format(string template, string ifEmpty, string arg) =>
        string.Format(CultureInfo.InvariantCulture, template.Length > 0 ? template : ifEmpty, arg);

    private static string Fallback(string template, string ifEmpty) =>
        template.Length > 0 ? template : ifEmpty;
}
