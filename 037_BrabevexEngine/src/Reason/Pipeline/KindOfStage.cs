using System.Text;

using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>Stage 3 — is-a / kind-of (structural inference). P10-EF-SP1-MEDIUM-KINDOF (claim reset).</summary>
public static class KindOfStage
{
    /// <summary>Immutable dependency bundle threaded into <see cref="Try"/> / its collaborators
    /// (contracts.md NAMING RULES — a stage handler takes one named Context record, not a dozen loose args).
    /// Behaviour-neutral: speech context for <see cref="Try"/> / <see cref="TryReasonKindOf"/>. Prebuilt by the
    /// orchestrator — this stage owns none of it — and deliberately excludes the chat's <c>Tracer</c> (a stage
    /// method's own param). <see cref="Vocab"/> / <see cref="Compounds"/> / <see cref="Entities"/> /
    /// <see cref="Articles"/> / <see cref="GrammarTriples"/> / <see cref="NgramOracle"/> drive symbolic
    /// resolution; <see cref="Language"/> is the answer-surface profile.
    /// <para><see cref="Scratch"/> — optional liveness mirror (UIR-PLAN-25-24): when set, the chain renderer
    /// binds the walked is-a chain before rendering; null uses a private scratch that is cleared afterwards.
    /// The orchestrator owns the shared panel; this stage assumes ONE live caller — concurrent Try invocations
    /// on the same scratch would clobber each other's entries.</para></summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        WorkingMemoryScratch? Scratch = null);
    /// <summary>Handle "is g a kind of h" / "is every g an h" from the typed prompt. Parses the statement, then
    /// walks the subject's own outgoing <c>is a</c> chain against the asked kind. Renders one line per hop, each
    /// carrying its source in the footnote register (P10-EF-SP6-MEDIUM-DRAW-FOOTNOTE); a direct hit needs no
    /// chain line. Returns null when the prompt is no such question or the store cannot establish the claim —
    /// the pipeline then falls through to later stages.</summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);
        var parsed = ParseIsKindOf(prompt, ctx.Language);
        if (parsed is null) return null;
        var (subj, goal) = parsed.Value;
        // The parsed subject and goal are traced before reasoning, so a miss still shows what was
        // parsed.
        tracer.Record(TraceKind.Decision, $"stage 3: kind-of parsed (subj=\"{subj}\", goal=\"{goal}\")");
        var result = TryReasonKindOf(ctx, subj, goal, tracer);
        if (result is not null) tracer.Record(TraceKind.Decision, "stage 3 hit (deductive)");
        return result;
    }

    /// <summary>The subject surface a typed is-a/every-kind prompt claims, lexical only (no symbolic resolution,
    /// no is-a walk). Same parser <see cref="Try"/> uses first — so conversation-state record keys never diverge
    /// from kind-of answer keys (P9-R2-11-SUBJKEY).</summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt)
    {
        var parsed = ParseIsKindOf(prompt, language);
        return parsed?.Subj;
    }

    /// <summary>The direct targets of <paramref name="subj"/>'s is-a edges among the store's current memory — up
    /// to <paramref name="max"/>, de-duplicated case-insensitively in candidate-key order: the "directly
    /// belonging" sets a refusal can name (P10-EF-SP1-MEDIUM-SWARMREFUSAL). A read-only accessor; a subject
    /// whose candidate keys have no is-a targets yields an empty list.</summary>
    public static IReadOnlyList<string> DirectIsaMids(Context ctx, string subj, int max = 3)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subj);
        // A non-positive cap returns an empty list without resolving any keys.
        if (max <= 0) return Array.Empty<string>();
        var subjKeys = ReasonerKeys.CandidateKeys(subj, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in subjKeys)
            foreach (var (mid, _) in GrammarReasoner.IsaTargets(ctx.GrammarTriples, ctx.Vocab, key))
            {
                // HashSet.Add doubles as the duplicate test, so the first spelling seen in
                // candidate-key order is the one kept.
                if (string.IsNullOrWhiteSpace(mid) || !seen.Add(mid)) continue;
                result.Add(mid);
                // Returning as soon as the cap is reached stops any further lookups across the
                // remaining keys.
                if (result.Count >= max) return result;
            }
        return result;
    }

    /// <summary>Parse "is [det] SUBJECT an/a KIND" and "is every SUBJECT an KIND", plus the compressed
    /// "is [det] SUBJECT POL KIND" form. The kind is taken as the pair's final word: a kind is an
    /// entity, so its last surface word is always one after singularisation ("is a springtail a reptile" → kind
    /// "reptile"). Det/quantifier leads are stripped so the key space matches "is every g a h" and
    /// "is a springtail reptile" alike.</summary>
    public static (string Subj, string Kind)? ParseIsKindOf(string prompt, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);
        // Lowercasing here means every key and trace downstream sees lowercase surfaces, whatever
        // the prompt's casing.
        var s = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
        var spaceIndex = s.IndexOf(' ');
        if (spaceIndex < 0) return null;
        var aux = s[..spaceIndex];
        // Only a polar yes/no auxiliary as the first word qualifies. Any other opening word
        // rejects the prompt before any split.
        if (!language.IsPolarYesNoAux(aux)) return null;
        var rest = s[(spaceIndex + 1)..];
        // Compressed copula-complement form ("is [det] SUBJECT POL KIND"): multi-word separators
        // are literal strings from the language profile, checked before the single-word final-token split below.
        // Both fields flow through the same NormalizeKindSurface the final-token path uses, so
        // case/number/det/quantifier handling is identical.
        foreach (var sep in language.CopulaComplementSeparators)
        {
            var sepIndex = rest.IndexOf(sep, StringComparison.Ordinal);
            if (sepIndex < 0) continue;
            var subj = NormalizeKindSurface(language, rest[..sepIndex].Trim());
            var kind = NormalizeKindSurface(language, rest[(sepIndex + sep.Length)..].Trim());
            // When a separator occurs but one side normalises to empty, the next separator is
            // tried. If none succeeds, parsing falls through to the final-word split below.
            if (subj.Length > 0 && kind.Length > 0) return (subj, kind);
        }
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // At least two words are needed after the auxiliary: one for the subject and one for the
        // kind. For example, "is salmon" yields null.
        if (words.Length < 2) return null;
        var kindWord = NormalizeKindSurface(language, words[^1]);
        var subject = NormalizeKindSurface(language, string.Join(' ', words[..^1]));
        // P10-REVIEW-MEDIUM-COPULASPLIT-GUARD: no kind concept is a bare function word — refusing the parse
        // stops a function word leaking through as the kind.
        if (kindWord.Length == 0 || subject.Length == 0 || language.IsFunctionWord(kindWord)) return null;
        return (subject, kindWord);
    }

    /// <summary>Surface form for vocabulary lookup and reasoning keys: leading determiners and universal
    /// quantifiers are stripped, then the remainder is singularised.</summary>
    private static string NormalizeKindSurface(ILanguage language, string surface)
    {
        var stripped = StripLeadingDetOrQuantifier(language, surface);
        if (stripped.Length == 0) return stripped;
        return language.SingularizeNoun(stripped).Trim();
    }

    private static string StripLeadingDetOrQuantifier(ILanguage language, string surface)
    {
        // Determiners are stripped before quantifiers so that "the every x" also loses its lead.
        var s = language.StripLeadingDeterminer(surface).Trim();
        var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int i = 0;
        while (i < tokens.Length && language.IsUniversalQuantifier(tokens[i])) i++;
        // When every token is a quantifier ("every all"), the result is empty. Callers treat an
        // empty subject or kind as no parse.
        if (i > 0 && i < tokens.Length) s = string.Join(' ', tokens, i, tokens.Length - i);
        else if (i > 0 && i >= tokens.Length) return "";
        // Second strip catches det left exposed after dropping "every"/"all"/… ("every a salmon" → "a salmon").
        return language.StripLeadingDeterminer(s).Trim();
    }

    /// <summary>Deductive kind-of answerer. Resolves the typed SUBJECT surface and the typed KIND surface to
    /// candidate reasoning keys and walks each subject key's is-a chain against the kind keys.
    /// P10-EF-SP1-MEDIUM-POLAR-KEY-RETRY: when no candidate key proves the claim, a single verified alternate
    /// key is tried — its pick carries into the InferenceRecord. Failing a proof, an explicit stored denial or a
    /// superseding exclusive correction answers negatively; otherwise null.</summary>
    public static string? TryReasonKindOf(Context ctx, string subj, string goal, Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subj);
        ArgumentNullException.ThrowIfNull(goal);
        tracer ??= Tracer.Null();
        var subjKeys = ReasonerKeys.CandidateKeys(subj, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        var goalKeys = ReasonerKeys.CandidateKeys(goal, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        // P9-REVIEW-02-NEG-ARTICLE: a multi-word kind also tries its final word as a key, after the
        // candidate keys.
        var kindWords = goal.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (kindWords.Length > 1)
        {
            var lastKey = kindWords[^1].ToLowerInvariant();
            // The final word is appended after the candidate keys, so resolved keys are always
            // tried first. The Contains check keeps the final word from being tried twice when it
            // is already a candidate, e.g. "cold-blooded reptile" adds "reptile" only once.
            if (!goalKeys.Contains(lastKey)) goalKeys.Add(lastKey);
        }
        foreach (var subjKey in subjKeys)
        {
            var hit = TryChainUnderSubject(ctx, subj, goal, subjKey, goalKeys, tracer, alternate: null);
            if (hit is not null) return hit;
        }
        // The alternate key is tried only after every candidate subject key has failed to prove
        // the claim. Its result is reused below so denials are also looked up under it.
        var retry = PolarKeyRetry.OneVerified(subj, ctx.Vocab, ctx.Language, ctx.Entities, subjKeys);
        if (retry is not null)
        {
            tracer.Record(TraceKind.Retry, $"polar key retry: \"{retry.Primary}\" → \"{retry.Alternate}\" " + $"({retry.Kind})");
            var hit = TryChainUnderSubject(ctx, subj, goal, retry.Alternate, goalKeys, tracer, retry);
            if (hit is not null) return hit;
        }
        // Denials are consulted only after all proof attempts fail, so a provable chain always
        // wins over a stored "not a". Order is subject key outer, goal key inner, and the first
        // denial found is rendered.
        foreach (var sk in subjKeys)
            foreach (var ok in goalKeys)
            {
                var denial = GrammarReasoner.ExplicitlyNotA(ctx.GrammarTriples, sk, ok);
                if (denial is not null) return RenderDenial(ctx.Language, denial);
            }
        if (retry is not null)
            foreach (var ok in goalKeys)
            {
                var denial = GrammarReasoner.ExplicitlyNotA(ctx.GrammarTriples, retry.Alternate, ok);
                if (denial is not null) return RenderDenial(ctx.Language, denial);
            }
        // P10-EF-SP4-MEDIUM-SUPERSEDES-HDC: a superseding exclusive record for the subject can still deny
        // the asked kind.
        foreach (var sk in subjKeys)
        {
            var corrected = FactPrecedence.SupersededExclusiveCorrection(ctx.GrammarTriples, sk,
                subj, TripleRelation.IsA, goal);
            if (corrected is not null) return RenderSupersededDenial(ctx, subj, corrected);
        }
        return null;
    }

    /// <summary>Explicit supersession denial ("X is not T" — P10-EF-SP1-MEDIUM-SUPERSEDES): the subject is
    /// written as entity prose and the corrected object as kind prose.</summary>
    private static string RenderSupersededDenial(Context ctx, string subj, string correctedObject)
    {
        var lang = ctx.Language;
        var subjProse = ProseSurface.ForEntity(subj, ctx.Vocab);
        var objProse = ProseSurface.ForKind(correctedObject, ctx.Vocab);
        var template = lang.PolarKindIdentityTemplate;
        // With no identity template in the profile, only the lead and the subject are emitted; the
        // corrected object is not shown.
        if (template.Length == 0) return lang.PolarDenyLead + subjProse;
        return lang.PolarDenyLead + string.Format(
            System.Globalization.CultureInfo.InvariantCulture, template, subjProse, objProse);
    }

    /// <summary>One subject key's is-a walk against the goal key set, in goal-key order: the first goal key
    /// whose chain is neither tangled nor backed by an unreliable source wins. When
    /// <paramref name="alternate"/> is set the hit or zero-hop answer emits one proof record for that pick.
    /// The alternate is committed only after a proven goal key wins.</summary>
    private static string? TryChainUnderSubject(Context ctx, string subj, string goal, string sk,
        List<string> goalKeys, Tracer tracer, PolarKeyRetry.Pick? alternate)
    {
        foreach (var ok in goalKeys)
        {
            var chain = GrammarReasoner.IsKindOf(ctx.GrammarTriples, ctx.Vocab, sk, ok);
            if (chain is null) continue;
            // Null means no chain reaches this goal key. An empty list means subject and goal are
            // the same key, and that is answered as an identity with no premises.
            if (chain.Count == 0)
            {
                // Zero-hop identity answer ("is a salmon a salmon"): no hop reaches the proof recorder,
                // so the alternate-sourced pick is sealed here. Fallback (no alternate) records nothing.
                if (alternate is not null)
                {
                    // The identity path never reaches RenderChainProse, so the alternate pick's
                    // inference is recorded here. It must happen before returning, or the retry
                    // would leave no proof record.
                    var identityPre = (PolarKeyRetry.Pick)alternate;
                    var identityMessage = FormatKindIdentity(ctx, subj, goal);
                    tracer.RecordInference(PolarKeyRetry.ToInference(identityPre, identityMessage));
                }
                return FormatKindIdentity(ctx, subj, goal);
            }
            bool tangledMid = false;
            for (int i = 0; i < chain.Count; i++)
            {
                var label = ReasonerKeys.PrettyKey(chain[i].To, ctx.Vocab, ctx.Compounds, ctx.Entities);
                var labelWords = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Length bound: content mids live at 1-4 words (P10-EF-SP2-LOW-CHUNK-RELIC-FILTER, ASP-017).
                if (labelWords.Length > 4) { tangledMid = true; break; }
                var last = labelWords.Length == 0 ? label : labelWords[^1];
                // The temporal-noun test looks only at the label's last word. For an empty label,
                // the whole label is used.
                if (ctx.Language.IsTemporalNoun(last)) { tangledMid = true; break; }
                // The meta-taxonomic test applies only to intermediate hops (i < Count - 1). A
                // final hop may land on such a kind, since that is what the question asked for;
                // only a chain routed through one is rejected.
                if (i < chain.Count - 1 && ctx.Language.IsMetaTaxonomicKindHop(last))
                { tangledMid = true; break; }
            }
            if (tangledMid) continue;
            if (chain.Any(step =>
                {
                    // P9-REVIEW-04-H-TRUST-PROMPT: records stamp their source kind (P10-EF-SP1-MEDIUM-
                    // SOURCEKIND); legacy records still resolve through the Article's source URL.
                    var kind = step.Record.Provenance?.Kind;
                    if (kind is null)
                    {
                        // ArticleId 0 marks a structural bridge with no article behind it. It
                        // counts as reliable, so it never blocks the chain on its own.
                        if (step.Record.ArticleId == 0) return false;
                        var art = ctx.Articles.Get(step.Record.ArticleId);
                        // A record that points at an article no longer in the store is treated as
                        // unreliable. The whole chain is then skipped, not cited with an unknown
                        // source.
                        if (art is null) return true;
                        kind = Substrate.SourceKindInfer.FromUrl(art.Source);
                    }
                    // Any single step whose source reliability is below 80 rejects the whole
                    // chain. The loop then moves on to the next goal key.
                    return kind.Value.Reliability() < 80;
                })) continue;
            // The chain message for the alternate pick is built from the typed goal, not the final
            // hop label. RenderChainProse then records its own deductive inference as well, so a
            // retry hit yields two records.
            if (alternate is not null)
            {
                var chainPre = (PolarKeyRetry.Pick)alternate;
                var vocab = ctx.Vocab;
                var article = ctx.Language.IndefiniteArticle(goal, w => vocab.TryGetId(w, out _));
                var prefix = article.Length == 0 ? string.Empty : article + " ";
                var chainMessage = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} is {1}{2}", subj, prefix, goal);
                tracer.RecordInference(PolarKeyRetry.ToInference(chainPre, chainMessage));
            }
            return RenderChainProse(ctx, subj, goal, chain, tracer);
        }
        return null;
    }

    /// <summary>The direct kind identity, routed through the profile's polar templates: entity and kind
    /// rendered as prose.</summary>
    private static string FormatKindIdentity(Context ctx, string subj, string goal)
    {
        var lang = ctx.Language;
        var template = lang.PolarKindIdentityTemplate;
        var entityProse = ProseSurface.ForEntity(subj, ctx.Vocab);
        var kindProse = ProseSurface.ForKind(goal, ctx.Vocab);
        // With no template in the profile, the answer is only the affirm lead plus the subject
        // prose.
        if (template.Length == 0) return lang.PolarAffirmLead + entityProse;
        return lang.PolarAffirmLead + string.Format(
            System.Globalization.CultureInfo.InvariantCulture, template, entityProse, kindProse);
    }

    private static string RenderDenial(ILanguage lang, GrammarTriples.Record denial)
    {
        // Subject and object come from the denial record's own surfaces, not from the typed
        // prompt.
        var subj = denial.Subj.Surface; // served verbatim (P9-REVIEW-03-SRT-KK / P9-REVIEW-02-NEG-ARTICLE)
        var kind = denial.Obj.Surface;
        // Stored modifiers are pipe-joined. They are turned into space-separated words with a
        // leading space, so the template can place them directly after the kind.
        var mods = denial.ModifiersJoined.Length > 0 ? " " + denial.ModifiersJoined.Replace("|", " ") : string.Empty;
        var template = lang.PolarKindDenialTemplate;
        if (template.Length == 0) return lang.PolarDenyLead + subj;
        return lang.PolarDenyLead + string.Format(
            System.Globalization.CultureInfo.InvariantCulture, template, subj, kind, mods);
    }

    // ── UIR-PLAN-25-24: kind-of working-memory binding ────────────────────────

    /// <summary>Stage into scratch: start → hop labels; hop k relation IsA; mids (all but the final hop).</summary>
    public static void BindIsAChain(WorkingMemoryScratch scratch, Context ctx, string subjSurface,
        string goalSurface, IReadOnlyList<GrammarReasoner.ChainStep> chain)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subjSurface);
        ArgumentNullException.ThrowIfNull(goalSurface);
        ArgumentNullException.ThrowIfNull(chain);
        // The scratch is cleared first so that entries from a longer previous chain cannot survive
        // under stale hop keys.
        scratch.Clear();
        scratch.Bind("start", subjSurface, ScratchBindingKind.Entity, 0, "seed");
        for (int i = 0; i < chain.Count; i++)
        {
            var step = chain[i];
            int hop = i + 1;
            var from = ReasonerKeys.PrettyKey(step.From, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var to = ReasonerKeys.PrettyKey(step.To, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var premise = FormatIsAPremise(ctx, from, to);
            scratch.Bind($"hop.{hop}.rel", "IsA", ScratchBindingKind.Relation, hop, premise);
            // Only intermediate hops get a mid binding; the last hop's target is bound as "goal"
            // below. For a chain of 3 hops, the keys are hop.1.mid and hop.2.mid, plus goal at hop
            // 3.
            if (i < chain.Count - 1) scratch.Bind($"hop.{hop}.mid", to, ScratchBindingKind.Entity, hop, premise);
        }
        scratch.Bind("goal", goalSurface, ScratchBindingKind.Entity, chain.Count, "goal");
    }

    /// <summary>Prose-form IsA premise for one chain step — shared between RenderChainProse and the
    /// inference record so the graded ledger cites "X is Y" rather than the symbolic edge form.</summary>
    private static string FormatIsAPremise(Context ctx, string fromLabel, string toLabel)
    {
        var vocab = ctx.Vocab;
        var article = ctx.Language.IndefiniteArticle(toLabel, w => vocab.TryGetId(w, out _));
        var prefix = article.Length == 0 ? string.Empty : article + " ";
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} is {1}{2}", fromLabel, prefix, toLabel);
    }

    /// <summary>Affirmative answer for a proven is-a chain: the lead sentence names the subject and the final
    /// kind; a chain of more than one hop appends numbered premises, each footnoted with its source. The premises
    /// and citations are recorded as a deductive inference.</summary>
    private static string RenderChainProse(Context ctx, string subj, string goal,
        IReadOnlyList<GrammarReasoner.ChainStep> chain, Tracer tracer)
    {
        // A private scratch is created when the context supplies none. Only that private one is
        // cleared afterwards; a shared scratch keeps the bound chain for its owner to read.
        var scratch = ctx.Scratch ?? new WorkingMemoryScratch(7);
        var ownScratch = ctx.Scratch == null;
        // Binding happens before any prose is built, so the scratch reflects the walked chain even
        // though the returned text does not depend on it.
        BindIsAChain(scratch, ctx, subj, goal, chain);
        var subjProse = ProseSurface.ForEntity(subj, ctx.Vocab);
        var finalMid = chain.Count > 0
            ? ReasonerKeys.PrettyKey(chain[^1].To, ctx.Vocab, ctx.Compounds, ctx.Entities)
            : goal;
        // If the final hop's pretty label is blank, the typed goal is used as the kind in the lead
        // sentence.
        var kindLabel = string.IsNullOrWhiteSpace(finalMid) ? goal : finalMid;
        kindLabel = ProseSurface.ForKind(kindLabel, ctx.Vocab);
        var sb = new StringBuilder();
        var kindArticle = ctx.Language.IndefiniteArticle(kindLabel, w => ctx.Vocab.TryGetId(w, out _));
        var kindPrefix = kindArticle.Length == 0 ? string.Empty : kindArticle + " ";
        var template = ctx.Language.PolarKindIsATemplate;
        if (template.Length == 0)
        {
            sb.Append(ctx.Language.PolarAffirmLead);
            sb.Append(subjProse);
        }
        else
        {
            sb.Append(ctx.Language.PolarAffirmLead);
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, template, subjProse, kindPrefix, kindLabel));
        }
        var premisesForProof = new List<string>(chain.Count);
        var stepCitations = new List<string>(chain.Count);
        // A single-hop chain gets no premise list in the answer text. Its premise and citation are
        // still collected and recorded in the inference below.
        bool appendSources = chain.Count > 1;
        if (appendSources) sb.Append(ctx.Language.PolarReasoningSuffix);
        for (int i = 0; i < chain.Count; i++)
        {
            var step = chain[i];
            var fromLabel = ReasonerKeys.PrettyKey(step.From, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var toLabel = ReasonerKeys.PrettyKey(step.To, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var fromProse = ProseSurface.ForEntity(fromLabel, ctx.Vocab);
            var toProse = ProseSurface.ForKind(toLabel, ctx.Vocab);
            int hop = i + 1;
            string cite;
            if (step.Record.ArticleId == 0) cite = "structural bridge";
            else
            {
                var art = ctx.Articles.Get(step.Record.ArticleId);
                // "?" stands in for the source when the article is missing. The sentence index is
                // still printed.
                var src = art == null ? "?" : Compose.Paragraph.ParagraphHelpers.ShortenSourceUrl(art.Source);
                cite = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}, sent {1}", src, step.Record.SentenceIdx);
            }
            var premise = FormatIsAPremise(ctx, fromProse, toProse);
            premisesForProof.Add(premise);
            stepCitations.Add(cite);
            if (appendSources)
            {
                var article = ctx.Language.IndefiniteArticle(toProse, w => ctx.Vocab.TryGetId(w, out _));
                var prefix = article.Length == 0 ? string.Empty : article + " ";
                // The citation goes into an HTML title attribute, so it is escaped. The visible
                // hop number matches the premise number.
                sb.Append($" ({hop}) {fromProse} is {prefix}{toProse}<sup title=\"{Compose.Paragraph.ParagraphHelpers.HtmlAttrEscape(cite)}\">[{hop}]</sup>.");
            }
        }
        // The conclusion uses the same subject and kind prose as the lead sentence, so the
        // recorded inference and the answer name the same kind.
        var stableGoalProse = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} is {1}{2}", subjProse, kindPrefix, kindLabel);
        tracer.RecordInference(new Brabevex.Engine.Tracing.InferenceRecord(
            Brabevex.Engine.Tracing.ReasoningMode.Deductive,
            premisesForProof,
            stepCitations,
            stableGoalProse,
            "transitive IsA chain — each stored step is a premise, so the conclusion is necessary"));
        if (ownScratch) scratch.Clear();
        return sb.ToString();
    }
}
