// MetaStage — Stage 2-meta of the strategy-routed answering path:
// introspection / confidence queries. Both ask about the AGENT'S OWN
// MEMORY. The opener forms come from the language data: the COVERAGE
// openers ('do you know', 'have you heard of', 'are you familiar with')
// and the CONFIDENCE openers ('how confident are you that' / 'do you
// trust' / 'are you sure that'). The opener is stripped, the subject is
// cleaned by the same function-word rule Stage 2-def uses, and the
// agent's own compare facts about the subject are counted from the
// structured GrammarTriples store — coverage = presence, confidence =
// volume plus provenance reliability (visibly "how much I can be
// confident about", never a probability claim). No generative model, no
// invented naming: the reply composes from counts, counted source URLs
// and fixed templates.
namespace Brabevex.Engine.Reason.Pipeline;

using System.Globalization;
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

public static class MetaStage
{
    public sealed record Context(Vocab Vocab, CompoundStore Compounds, EntityStore Entities, ArticleStore Articles, Store GrammarTriples, NgramOracle NgramOracle, ILanguage Language);

    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        // Terminators are trimmed before lowercasing so that "do you know paris?" yields the
        // subject "paris", not "paris?".
        var lower = ctx.Language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();

        foreach (var p in ctx.Language.MetaCoveragePrefixes)
        {
            // Ordinal matching on the lowercased prompt assumes the prefixes are stored lowercase.
            // The first matching prefix wins, so a prefix listed before a longer one that extends
            // it takes the match.
            if (!lower.StartsWith(p, StringComparison.Ordinal)) continue;
            var subject = CleanSubject(ctx, lower[p.Length..]);
            // An opener with nothing after it ends the stage with null rather than trying the
            // confidence openers.
            if (subject.Length == 0) return null;
            tracer.Record(TraceKind.Strategy, $"stage 2-meta: coverage query for \"{subject}\"");
            return CoverageReport(ctx, subject, confidence: false);
        }

        foreach (var p in ctx.Language.MetaConfidencePrefixes)
        {
            if (!lower.StartsWith(p, StringComparison.Ordinal)) continue;
            var tail = lower[p.Length..];
            // An optional possessive marker splits the tail: the part before
            // it is the subject, the part after it scopes the claim as a topic.
            var topic = string.Empty;
            // Only the first occurrence of the marker splits the tail, and everything after it
            // becomes the topic verbatim, without function-word cleaning.
            if (ctx.Language.PossessiveMarker is { Length: > 0 } possMarker)
            {
                var possIdx = tail.IndexOf(possMarker, StringComparison.Ordinal);
                if (possIdx >= 0)
                {
                    topic = tail[(possIdx + possMarker.Length)..].Trim();
                    tail = tail[..possIdx];
                }
            }
            var subject = CleanSubject(ctx, tail);
            if (subject.Length == 0) return null;
            tracer.Record(TraceKind.Strategy, $"stage 2-meta: confidence query for \"{subject}\"" + (topic.Length > 0 ? $" topic \"{topic}\"" : ""));
            return ConfidenceReport(ctx, subject, topic);
        }

        return null;
    }

    // Function-word stripping, the same rule as Stage 2-def / WhatIs
    // ("the capital of France" -> "capital of france"; singles only —
    // "of england" must never reduce to its function word).
    private static string CleanSubject(Context ctx, string tail)
    {
        var toks = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (toks.Count > 1 && ctx.Language.IsFunctionWord(toks[0])) toks.RemoveAt(0);
        return string.Join(' ', toks);
    }

    // Gather the subject's compare facts: the subject's candidate keys,
    // competing-sense rows excluded, deduped, plus the distinct source
    // URLs behind them. Both the coverage (count) and confidence
    // (volume + reliability) replies read from one gather.
    private static (int Count, List<string> Urls) Gather(Context ctx, string subject)
    {
        var keys = ReasonerKeys.SubjectCandidateKeys(subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        var seen = new HashSet<Record>();
        var rows = new List<Record>();
        foreach (var k in keys)
            foreach (var t in ctx.GrammarTriples.Query(k, null))
                if (seen.Add(t)) rows.Add(t);
        rows = ReasonerKeys.ExcludeCompetingSenses(rows, subject, ctx.Compounds, ctx.Articles);
        // URLs are compared case-insensitively, so two facts from the same page with different
        // letter case count as one source.
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in rows) if (t.Provenance is { Url.Length: > 0 } pv) urls.Add(pv.Url);
        return (rows.Count, urls.ToList());
    }

    // Coverage reply: the language's "none" / "yes" templates, falling
    // back to the polar deny / affirm lead when a template is empty. The
    // "yes" template receives the fact count, its plural suffix, the
    // subject, the source count and its plural suffix.
    private static string CoverageReport(Context ctx, string subject, bool confidence)
    {
        var (count, urls) = Gather(ctx, subject);
        var name = BankRender.DisplayPhrase(subject, ctx.Vocab, null);
        if (count == 0)
        {
            var none = ctx.Language.MetaMemoryNoneTemplate;
            return none.Length == 0 ? ctx.Language.PolarDenyLead + name : string.Format(CultureInfo.InvariantCulture, none, name);
        }
        var yes = ctx.Language.MetaMemoryYesTemplate;
        return yes.Length == 0
            ? ctx.Language.PolarAffirmLead + name
            : string.Format(CultureInfo.InvariantCulture, yes, count, count == 1 ? "" : "s", name, Math.Max(urls.Count, 1), urls.Count == 1 ? "" : "s");
    }

    // Confidence is a composite, never a probability claim: (1) volume —
    // how many facts back the subject; (2) provenance reliability — the
    // strongest source's reliability picks the source phrase (higher
    // reliability = more authoritative). The reply states both and
    // bounds what is said by the sources behind it.
    private static string ConfidenceReport(Context ctx, string subject, string topic)
    {
        var (count, urls) = Gather(ctx, subject);
        var name = BankRender.DisplayPhrase(subject, ctx.Vocab, null);
        if (count == 0)
        {
            // A fixed English reply is used here, unlike the coverage path, which reads its
            // templates from the language data.
            return string.Format(CultureInfo.InvariantCulture, "Not confident — I don't have any memory of {0} yet.", name);
        }

        byte strongest = 0;
        foreach (var u in urls)
        {
            var rel = SourceKindInfer.FromUrl(u).Reliability();
            if (rel > strongest) strongest = rel;
        }
        // The strongest source alone picks the phrase: one URL rated 80 or higher gives "a
        // high-reliability source" even among many weaker ones. With no URLs, strongest stays 0
        // and the lower phrase is used.
        var quality = strongest >= 80 ? "a high-reliability source" : "lower-reliability sources";

        // The topic is appended only to the trailing mention of the name, producing for example
        // "paris's history". The fact count itself is never narrowed to the topic.
        var topicPhrase = topic.Length > 0 ? "'s " + topic : string.Empty;

        // Math.Max keeps the count at one or more when facts exist but none carries a URL, so the
        // reply never says "from 0 sources". The suffix still follows the real URL count, so zero
        // URLs reads "1 sources".
        var sourceCount = Math.Max(urls.Count, 1);
        var sourceSuffix = urls.Count == 1 ? "" : "s";
        return string.Format(CultureInfo.InvariantCulture, "My memory holds {0} fact{1} about {2} from {3} source{4}, including {5} — so what I say about {2}{6} traces back to it, but I can only be as right as my sources.", count, count == 1 ? "" : "s", name, sourceCount, sourceSuffix, quality, topicPhrase);
    }
}
