/*
 * Turns a write request into an artifact: a syllable-counted verse, a Markdown document with one
 * "##" section per learned heading, or a single-paragraph draft. Try parses the prompt and looks
 * for a structure in a fixed order: verse and then sections mined from the grammar substrate, then
 * cached pages and form articles, then heading candidates and specimens, then uncorroborated
 * proposals, and finally a freeform draft. Content for every path comes from BuildWriteFactPool,
 * which ranks sentences composed from substrate triples together with the compose runner's
 * repaired topic paragraph. ComposeDocument routes those facts to sections by word affinity,
 * researches empty sections, re-routes, clause-grounds and renders. Research calls add articles to
 * the shared stores and are followed by entity-store and n-gram rebuilds through Maintenance. Try
 * also writes the session's PendingFormProposal when several candidate outlines compete.
 */
using System.Globalization;
using System.Text;
using Brabevex.Engine.Compose.Forms;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using Article = Brabevex.Engine.Substrate.Article;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// The write stage of the assistant pipeline: a dynamic form, modeled on
/// the example artifacts in the URL cache, filled with facts about the
/// topic. Form structure is learned from the grammar substrate and from
/// specimens; content comes from topic facts through the standard
/// composition machinery, including research for the gaps it exposes.
/// No form is hardcoded. All adapter dependencies are parameters.
/// </summary>
public static class WriteStage
{
    /// <summary>
    /// The adapter dependencies the write stage needs.
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        IComposeRunner ComposeRunner,
        IArticleRawBlocks RawBlocks,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null)
    {
        /// <summary>
        /// Builds a new resolver context from the stores held by this record on each call. Passing
        /// the same store instances means articles added by research are visible to the next
        /// resolve.
        /// </summary>
        internal ArticleResolver.Context AsResolverContext()
            => new(Vocab, Compounds, Entities, Articles, NgramOracle, Language);

        /// <summary>
        /// Packages the stores for SubstrateSubjectQuery, with the grammar-triple store passed as
        /// Store. FormStructureKeys, TopicCategories and GroundSectionBodies use it to resolve
        /// subject keys.
        /// </summary>
        internal SubstrateSubjectQuery.Context AsComposerContext()
            => new(
                Store: GrammarTriples,
                Vocab: Vocab,
                Compounds: Compounds,
                Entities: Entities,
                Articles: Articles,
                NgramOracle: NgramOracle,
                Language: Language);
    }

    /// <summary>
    /// Write-flow output: the composed prose and the request's topic (the
    /// orchestrator stores it in <c>session.LastArtifact</c>).
    /// </summary>
    public sealed record Result(string Prose, string Topic);

    /// <summary>
    /// The write stage proper. Returns <c>null</c> when
    /// <paramref name="prompt"/> is not a write request (caller continues
    /// with other shapes). <paramref name="session"/> receives a
    /// <c>PendingFormProposal</c> when several uncorroborated structures
    /// compete.
    /// </summary>
    public static Result? Try(
        Context ctx,
        Session session,
        string prompt,
        ComposerKnobs knobs,
        Tracer tracer)
    {
        // The guards run before the prompt is parsed, so a null argument throws even when the
        // prompt would not have been a write request.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(knobs);
        ArgumentNullException.ThrowIfNull(tracer);

        // The language decides whether the prompt is a write request and splits it into Form and
        // Topic. A null result returns before any trace, cache lookup or research, so the caller
        // can try other prompt shapes with no side effects.
        if (ctx.Language.ParseWriteRequest(prompt) is not { } request)
            return null;

        tracer.Record(TraceKind.ServingDecision,
            $"write request: form=\"{request.Form}\" " +
            $"topic=\"{request.Topic}\"");

        // Form structure from the form's compositional definition in the
        // grammar substrate: verse first, then a sectioned document.
        var formKeys = FormStructureKeys(ctx, request.Form);
        // The first attempt reads only stored triples for the form's keys. A verse learned here
        // skips form research, but ComposeVerse still resolves the topic and may research it when
        // the topic is unknown.
        var verseMined = FormPatternMiner.MineVerseFromStore(
            ctx.GrammarTriples, formKeys, ctx.Language);
        if (verseMined is not null)
        {
            tracer.Record(TraceKind.ServingDecision,
                $"learned verse structure [" +
                $"{string.Join(",", verseMined.Verse.SyllablesPerLine)}] from {verseMined.Source} " +
                $"({verseMined.Corroboration} corroborating " +
                $"observations) — substrate-only, no form research");
            return ComposeVerse(ctx, request, verseMined.Verse, tracer);
        }

        (IReadOnlyList<DocumentSection> Sections, int Corroboration)? minedSections =
            FormPatternMiner.MineSections(ctx.GrammarTriples, formKeys, ctx.Language);
        // Sections learned from the substrate are composed with substrateOnly set. That turns off
        // topic research in the fact pool and every section-gap query in ComposeDocument.
        if (minedSections is not null)
        {
            tracer.Record(TraceKind.ServingDecision,
                $"learned document structure ({minedSections.Value.Sections.Count} " +
                "sections) from compositional definition " +
                $"({minedSections.Value.Corroboration} observations) " +
                "— substrate-only, no form research");
            // Only the first eight terms of each section are logged, so a long term list is cut
            // short in the trace but kept whole for routing.
            foreach (var section in minedSections.Value.Sections)
                tracer.Record(TraceKind.ServingDecision,
                    "section \"" + section.Heading + "\" terms: " +
                    string.Join(",", section.Terms.Take(8)));
            return ComposeDocument(
                ctx, request, minedSections.Value.Sections, knobs, tracer,
                substrateOnly: true);
        }

        // Cached pages for the form (the full phrase, else its head noun).
        var formWordTokens = request.Form.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty form never reaches FindCached and counts zero hits. For the form "cover letter"
        // the tokens are ["cover","letter"]. If no page matches both, the next line retries with
        // ["letter"] alone.
        int formHits = formWordTokens.Length == 0
            ? 0
            : ctx.RawBlocks.FindCached(formWordTokens).Count;
        if (formHits == 0 && formWordTokens.Length > 1)
            formHits = ctx.RawBlocks.FindCached(new[] { formWordTokens[^1] }).Count;

        // These article ids feed both block lists below: raw blocks for heading candidates, and
        // form-structure blocks for verse mining.
        IReadOnlyList<uint> articleIds;
        // When cached pages exist for the form, its articles are looked up locally with no network
        // research. Without hits, ResolveFormArticles may research the form or its head noun.
        if (formHits > 0)
        {
            tracer.Record(TraceKind.TemplateFallback,
                $"form \"{request.Form}\" structure in URL cache " +
                $"({formHits} page(s)) — skip form research");

            // Resolve the FORM (and at most its NP head) — never
            // (form, topic) unions.
            articleIds = ArticleResolver.ArticleIdsForSubject(
                request.Form, ctx.AsResolverContext());
            // The local lookup falls back to the form's last word, which is the noun-phrase head
            // of a multi-word form, and still does no research.
            if (articleIds.Count == 0 && formWordTokens.Length > 1)
            {
                articleIds = ArticleResolver.ArticleIdsForSubject(
                    formWordTokens[^1], ctx.AsResolverContext());
            }
        }
        else
        {
            articleIds = ResolveFormArticles(
                ctx, request.Form, prompt, tracer);
        }

        // blocks holds only the resolved articles' raw lines. formBlocks holds those same lines
        // again, plus every cached page that matches the form or its head.
        var blocks = CollectRawBlocks(ctx, articleIds);
        var formBlocks = CollectFormStructureBlocks(
            ctx, articleIds, request.Form);

        // Verse mining needs at least one block. With none, verseStructure is null and the flow
        // moves on to sections.
        var verseStructure = formBlocks.Count == 0
            ? null
            : FormPatternMiner.MineVerse(formBlocks, ctx.Language, ctx.Vocab);
        if (verseStructure is not null)
        {
            tracer.Record(TraceKind.ServingDecision,
                $"learned verse structure [" +
                $"{string.Join(",", verseStructure.Verse.SyllablesPerLine)}] from {verseStructure.Source} " +
                $"({verseStructure.Corroboration} corroborating " +
                $"observations)");
            return ComposeVerse(ctx, request, verseStructure.Verse, tracer);
        }

        // Try once more against the grammar substrate itself…
        formKeys = FormStructureKeys(ctx, request.Form);
        minedSections = FormPatternMiner.MineSections(
            ctx.GrammarTriples, formKeys, ctx.Language);
        // structureSource is used only in the trace line once a structure is learned. It changes
        // to "example specimens" when the specimen path supplies the sections.
        string structureSource = "compositional definition";
        // proposalOptions collects candidate outlines in order. Heading candidates are added here,
        // and MineSpecimens adds more until the shared list holds three.
        var proposalOptions =
            new List<IReadOnlyList<DocumentSection>>();

        // Heading candidates come from the articles' raw blocks only when the substrate gave no
        // sections. Item1 of the returned tuple is the candidate outline that gets appended.
        if (minedSections is null && blocks.Count > 0)
        {
            var sectionHeadings = FormPatternMiner.MineSectionHeadings(
                blocks, request.Form, ctx.Language, ctx.Vocab);
            if (sectionHeadings is { } headings)
            {
                proposalOptions.Add(headings.Item1);
            }
        }

        // The specimen path may research the form and the topic. It may also append further
        // candidate outlines to proposalOptions while it mines.
        if (minedSections is null)
        {
            // …and else fall back to specimens of the form itself.
            minedSections = LearnSectionsFromSpecimens(
                ctx, request.Form, request.Topic, tracer,
                proposalOptions);
            structureSource = "example specimens";
        }

        // A corroborated structure wins even when candidates were collected. In that case those
        // candidates are not stored in the session.
        if (minedSections is not null)
        {
            tracer.Record(TraceKind.ServingDecision,
                $"learned document structure ({minedSections.Value.Sections.Count} " +
                $"sections) from {structureSource} " +
                $"({minedSections.Value.Corroboration} observations)");
            foreach (var section in minedSections.Value.Sections)
                tracer.Record(TraceKind.ServingDecision,
                    "section \"" + section.Heading + "\" terms: " +
                    string.Join(",", section.Terms.Take(8)));

            return ComposeDocument(
                ctx, request,
                minedSections.Value.Sections,
                knobs, tracer, substrateOnly: false);
        }

        // Uncorroborated candidates: compose the first; when several
        // compete, leave them as a proposal for the user to pick from.
        if (proposalOptions.Count > 0)
        {
            // Candidates reach this point only when no source corroborated a structure. The first
            // candidate is composed straight away either way.
            tracer.Record(TraceKind.ServingDecision,
                $"{proposalOptions.Count} uncorroborated " +
                "structure(s) → auto-composing first candidate");
            // A proposal is stored only when at least two options exist. A single candidate is
            // composed with nothing left for the user to pick.
            if (proposalOptions.Count > 1)
                session.PendingFormProposal = new FormProposal(
                    request.Form, request.Topic, proposalOptions);
            return ComposeDocument(
                ctx, request,
                proposalOptions[0],
                knobs, tracer, substrateOnly: false);
        }

        // The form exists in neither the substrate nor any cached
        // specimen: return an honest draft from admitted substrate facts;
        // never a blank document, never templates.
        tracer.Record(TraceKind.TemplateFallback,
            $"form \"{request.Form}\" structure not learnable → " +
            "freeform grounded draft");
        // This path is reached only when no verse, no sections and no candidate outline were found
        // by any of the steps above.
        return ComposeFreeformDraft(ctx, request, knobs, tracer);
    }

    /// <summary>
    /// Compose a <see cref="FormProposal"/>.Options[option] (the sequential
    /// pick). Substrate path unchanged.
    /// </summary>
    public static Result ComposeChosenStructure(
        Context ctx,
        FormProposal proposal,
        int option,
        ComposerKnobs knobs,
        Tracer tracer)
    {
        // The option index must lie in [0, Options.Count). For three options, 0 to 2 pass and 3
        // throws. The trace reports the pick one-based, as "option 1" for index 0.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(knobs);
        ArgumentNullException.ThrowIfNull(tracer);
        ArgumentOutOfRangeException.ThrowIfNegative(option);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(option, proposal.Options.Count);

        tracer.Record(TraceKind.ServingDecision,
            $"user picked structure option {option + 1} for " +
            $"\"{proposal.Form}\" (this turn only — picks are " +
            "never persisted)");
        // A new request shape is rebuilt from the proposal's form and topic. substrateOnly keeps
        // its default of false, so section-gap research may run again for the chosen outline. The
        // session is not touched here.
        return ComposeDocument(
            ctx,
            new WriteRequestShape(proposal.Form, proposal.Topic),
            proposal.Options[option],
            knobs,
            tracer);
    }

    // ---------------------------------------------------------------
    // Compose
    // ---------------------------------------------------------------

    private static Result ComposeVerse(
        Context ctx,
        WriteRequestShape request,
        VerseStructure verse,
        Tracer tracer)
    {
        // The topic articles' own ngram oracle: verse words are about
        // the topic, and a pool word that is rare in the specimens but
        // common in topic text must not disqualify a rhyme.
        var topicArticleIds = ResolveTopicArticlesForWrite(
            ctx, request.Topic, tracer);
        // lines stays null until one source fills every syllable budget. The sources are tried in
        // order: the topic oracle, the full oracle, then topic facts.
        IReadOnlyList<string>? lines = null;
        if (topicArticleIds.Count > 0)
        {
            // The oracle is built from the topic's articles alone. When it holds no bigrams, the
            // global oracle is used from the start instead.
            var topicOracle = NgramOracle.FromArticlesSubset(
                ctx.Articles, topicArticleIds);
            var verseOracle = topicOracle.Bigrams.Count > 0
                ? topicOracle
                : ctx.NgramOracle;
            // The topic's compound id and word ids go to the verse composer together as its topic
            // seeds.
            var topicTokens = TopicTokens(ctx, request.Topic);
            lines = VerseComposer.Compose(
                new VerseComposer.Context(ctx.Vocab, verseOracle, ctx.Language),
                verse,
                topicTokens);

            // Beam empty on the narrow topic oracle → widen to the full
            // brain oracle once.
            if (lines is null &&
                !ReferenceEquals(verseOracle, ctx.NgramOracle) &&
                ctx.NgramOracle.Bigrams.Count > 0)
            {
                // The retry runs only when the first attempt used the topic oracle and the global
                // oracle has bigrams, so the same oracle is never beamed twice.
                tracer.Record(TraceKind.TemplateFallback,
                    "verse beam empty on topic oracle → retry full brain oracle");
                lines = VerseComposer.Compose(
                    new VerseComposer.Context(ctx.Vocab, ctx.NgramOracle, ctx.Language),
                    verse,
                    topicTokens);
            }
        }

        // The fact path is reached when the topic resolved to no articles or both beams failed.
        if (lines is null)
        {
            lines = ComposeVerseLinesFromFacts(
                ctx, request, verse, tracer);
        }

        // The decline text comes from the language's template with the topic as {0}. An empty
        // template gives empty prose through Format.
        if (lines is null)
        {
            tracer.Record(TraceKind.TemplateFallback,
                "verse composer could not fill the budgets from the " +
                "topic substrate → honest decline");
            return new Result(
                Format(ctx.Language.WriteTopicDeclineTemplate,
                       request.Topic),
                request.Topic);
        }

        // Soft verify: a syllable near-miss may ship but is named in the
        // trace.
        bool anyMiss = false;
        // Each line is measured against its budget at the same index, which relies on there being
        // no more lines than SyllablesPerLine entries. With a target of 5, a measured 4 or 6
        // passes silently, while 7 is logged and the line still ships.
        for (int i = 0; i < lines.Count; i++)
        {
            int got = FormPatternMiner.CountLineSyllables(lines[i], ctx.Language);
            int target = verse.SyllablesPerLine[i];
            if (Math.Abs(got - target) <= 1) continue;
            anyMiss = true;
            tracer.Record(TraceKind.ParagraphSentenceDecision,
                $"line {i} measured {got} ≠ {target} (±1) → keep draft " +
                "(soft verify)");
        }

        tracer.Record(TraceKind.ParagraphSentenceDecision,
            anyMiss
                ? "artifact near learned structure (soft verify)"
                : "artifact matches the learned structure");
        // Verse is returned as bare newline-joined lines, with no title heading, unlike the
        // document and freeform paths.
        return new Result(string.Join('\n', lines), request.Topic);
    }

    /// <summary>
    /// Verse lines from the same semantic pool used for prose: verified,
    /// topic-anchored substrate facts poured into the observed syllable
    /// budgets.
    /// </summary>
    private static IReadOnlyList<string>? ComposeVerseLinesFromFacts(
        Context ctx,
        WriteRequestShape request,
        VerseStructure verse,
        Tracer tracer)
    {
        // Fresh knobs are created here because ComposeVerse receives none. Every other knob keeps
        // its type default.
        var writeKnobs = new ComposerKnobs { Insights = false, LowQualityInsights = false };

        // The pool is twice the line count with a floor of four: a 3-line verse asks for max(4, 6)
        // = 6 sentences. The topic was already resolved by ComposeVerse, so no research runs here.
        var pool = BuildWriteFactPool(
            ctx,
            request.Topic,
            poolLimit: Math.Max(4, verse.LineCount * 2),
            writeKnobs,
            tracer,
            researchTopic: false);

        var units = new List<string>();
        foreach (var sentence in pool.Sentences)
        {
            // Terminal punctuation is stripped because each unit becomes a verse line. "Cats
            // sleep." becomes "Cats sleep", and an all-punctuation sentence becomes empty and is
            // skipped.
            var cleaned = sentence.Trim().TrimEnd('.', '!', '?');
            if (cleaned.Length == 0) continue;
            // A line that restates the form without naming the topic is
            // not a verse unit.
            if (cleaned.Contains(request.Form, StringComparison.OrdinalIgnoreCase)
                && !SentenceMentionsTopic(cleaned, request.Topic, ctx.Language))
                continue;
            // Units keep pool order, which is the pool's score order, so the best-ranked facts
            // open the verse.
            units.Add(cleaned);
        }

        // With no usable fact, the trimmed topic itself becomes the only unit. An empty topic
        // returns null, which leads to the honest decline.
        if (units.Count == 0)
        {
            var topicLine = request.Topic.Trim();
            if (topicLine.Length == 0)
                return null;
            units.Add(topicLine);
        }

        // Assign whole verified units to lines; when there are fewer
        // units than lines, pour their words through syllable budgets.
        int lineCount = verse.LineCount;
        var lines = new string[lineCount];
        // With enough units, each of the first lineCount units becomes one line whole, with no
        // syllable fitting. Surplus units are dropped.
        if (units.Count >= lineCount)
        {
            for (int line = 0; line < lineCount; line++)
                lines[line] = units[line];
        }
        else
        {
            // With fewer units than lines, the units are flattened into one word stream and poured
            // through the budgets.
            var words = new List<string>();
            foreach (var unit in units)
            {
                foreach (var w in unit.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    words.Add(w);
            }
            if (words.Count == 0)
                return null;

            // wordIx runs across all lines, so each word is used at most once, in order.
            int wordIx = 0;
            for (int line = 0; line < lineCount; line++)
            {
                int target = verse.SyllablesPerLine[line];
                var bucket = new List<string>();
                int syll = 0;
                // linesLeft counts this line and all later ones, and wordsLeft the words not yet
                // placed. Both guard against starving the later lines.
                int linesLeft = lineCount - line;
                int wordsLeft = words.Count - wordIx;

                while (wordIx < words.Count)
                {
                    var w = words[wordIx];
                    // A word counted at zero or fewer syllables is treated as one, so every word
                    // adds to the budget.
                    int s = FormPatternMiner.CountLineSyllables(w, ctx.Language);
                    if (s <= 0) s = 1;
                    int next = syll + s;

                    // Past the ceiling, and enough words remain for the
                    // later lines: close this line.
                    int futureWords = wordsLeft - 1;
                    int futureLines = linesLeft - 1;
                    // A line closes before a word only when it already holds a word, taking the
                    // word would pass target+1, and at least one word per later line remains. With
                    // target 5, a line at 4 syllables facing a 3-syllable word (total 7) closes if
                    // enough words are left.
                    if (bucket.Count > 0 && next > target + 1
                        && futureWords >= futureLines && futureLines > 0)
                        break;

                    bucket.Add(w);
                    syll = next;
                    wordIx++;
                    wordsLeft--;

                    if (syll >= target && wordsLeft >= futureLines)
                        break;
                }

                // A line that took nothing in the loop still receives one word when any remain.
                if (bucket.Count == 0 && wordIx < words.Count)
                    bucket.Add(words[wordIx++]);
                // Once the words run out, each remaining line repeats the topic's last word. For
                // the topic "the moon", trailing lines read "moon".
                if (bucket.Count == 0)
                {
                    // No words left: taper the tail with the topic's last word.
                    var topicWords = request.Topic.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    bucket.Add(topicWords.Length > 0
                        ? topicWords[^1]
                        : request.Topic.Trim());
                }
                lines[line] = string.Join(' ', bucket);
            }
        }

        // The trace records that the lines came from facts and which syllable schema they were
        // poured into.
        tracer.Record(TraceKind.ServingDecision,
            "verse lines filled from topic substrate facts (schema " +
            string.Join(",", verse.SyllablesPerLine) + ")");
        return lines;
    }

    private static List<string> FormStructureKeys(
        Context ctx,
        string form)
    {
        // The keys begin with the subject keys resolved for the whole form, looked up as typed and
        // in lowercase.
        var formWords = form.ToLowerInvariant();

        // Compositional-definition subjects for the form.
        var keys = SubstrateSubjectQuery.ResolveSubjectKeys(
            ctx.AsComposerContext(), form, formWords);

        // AddSurface does nothing for an empty surface or one already in the list. Otherwise it
        // adds each alias resolved for that surface that is not yet present.
        void AddSurface(string surface)
        {
            if (surface.Length == 0) return;
            if (keys.Contains(surface)) return;
            foreach (var alias in SubstrateSubjectQuery.ResolveSubjectKeys(
                         ctx.AsComposerContext(), surface, surface))
            {
                if (!keys.Contains(alias)) keys.Add(alias);
            }
        }

        var words = formWords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single-word form stops at its directly resolved keys.
        if (words.Length <= 1) return keys;
        // A multi-word form also tries its leading and trailing sub-phrases.
        for (int drop = words.Length - 1; drop >= 1; drop--)
            AddSurface(string.Join(' ', words[..drop]));
        // For "short story collection", the prefixes "short story" and "short" are tried first,
        // then the suffixes "story collection" and "collection".
        for (int trim = 1; trim < words.Length; trim++)
            AddSurface(string.Join(' ', words[trim..]));
        return keys;
    }

    private static Result ComposeFreeformDraft(
        Context ctx,
        WriteRequestShape request,
        ComposerKnobs knobs,
        Tracer tracer)
    {
        // The artifact is composed exclusively from admitted substrate
        // facts about the topic; below the evidence bar the writer
        // declines honestly. No insight dump on a write request.
        var writeKnobs = knobs with { Insights = false, LowQualityInsights = false };

        // The freeform pool is capped at eight sentences and may research the topic first.
        var pool = BuildWriteFactPool(
            ctx,
            request.Topic,
            poolLimit: 8,
            writeKnobs,
            tracer,
            researchTopic: true);

        var body = string.Join(' ', pool.Sentences).Trim();
        // The body counts as substantive with two or more sentences, or with one sentence of at
        // least 80 characters. A single 60-character fact declines.
        bool substantive = pool.Sentences.Count >= 2
            || body.Length >= 80;
        // The decline names the form with its indefinite article, as built by FormPhrase.
        if (string.IsNullOrWhiteSpace(body) || !substantive)
        {
            tracer.Record(TraceKind.TemplateFallback,
                $"form \"{request.Form}\" unlearnable and topic " +
                $"\"{request.Topic}\" thin/empty → honest decline");
            return new Result(
                Format(ctx.Language.WriteFormDeclineTemplate,
                       FormPhrase(ctx.Language, request.Form)),
                request.Topic);
        }

        var prose = new StringBuilder();
        // The title reads "# Topic — Form" in title case, followed by a blank line and the body as
        // a single paragraph.
        prose.Append("# ").Append(TitleCase(request.Topic))
             .Append(" — ").AppendLine(TitleCase(request.Form));
        prose.AppendLine();
        prose.AppendLine(body);
        return new Result(prose.ToString().TrimEnd(), request.Topic);
    }

    private static IReadOnlyList<uint> ResolveTopicArticlesForWrite(
        Context ctx,
        string topic,
        Tracer tracer)
    {
        // ids keeps the order in which articles were first found. seen stops an article reached
        // through two words from being listed twice.
        var ids = new List<uint>();
        var seen = new HashSet<uint>();

        void AddAll(IReadOnlyList<uint> batch)
        {
            foreach (var id in batch)
                if (seen.Add(id)) ids.Add(id);
        }

        // The whole topic is resolved first, researched if unknown. Any hit returns at once and no
        // word-level lookups run.
        AddAll(ResolveWithResearch(ctx, topic, topic, tracer));
        if (ids.Count > 0)
            return ids;

        // Content tokens only.
        foreach (var w in topic.ToLowerInvariant().Split(' ',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Each word is tried on its own only when it has three or more letters and is not a
            // determiner, preposition, conjunction, auxiliary or pronoun. The whole topic is still
            // passed as the gap origin.
            if (w.Length < 3) continue;
            var cls = ctx.Language.Classify(w);
            if (cls is OpClass.Det or OpClass.Prep or OpClass.Conj or OpClass.Aux or OpClass.Pron)
                continue;
            // The word-level lookups may research as well, so a multi-word unknown topic can
            // trigger several research calls.
            AddAll(ResolveWithResearch(ctx, w, topic, tracer));
        }
        return ids;
    }

    private static (IReadOnlyList<DocumentSection> Sections, int Corroboration)? LearnSectionsFromSpecimens(
        Context ctx,
        string form,
        string topic,
        Tracer tracer,
        List<IReadOnlyList<DocumentSection>> proposalOptions)
    {
        // Resolve the topic's own kind FIRST; only if nothing is cached
        // do we research specimens of the form itself.
        string? topicKind = TopicKind(ctx, topic);
        // The topic's kind is computed before research. When a researcher exists, the topic is
        // researched only if unknown, and the kind is computed again only when the first try found
        // none.
        if (ctx.AutoResearcher is not null)
        {
            ResolveWithResearch(ctx, topic, topic, tracer);
            topicKind ??= TopicKind(ctx, topic);
        }

        if (topicKind is not null)
        {
            // A known kind is logged here, and MineSpecimens then uses it to sort cached pages
            // into kind-matched pools.
            tracer.Record(TraceKind.TemplateFallback,
                $"topic \"{topic}\" classified as {topicKind} → " +
                "filtering specimens by kind");
        }

        // Already in the URL cache → no gap, no research.
        var specimens = MineSpecimens(
            ctx, form, topicKind, null, tracer, proposalOptions);
        // Specimens already cached end the search with no research. Without a researcher, nothing
        // more can be tried.
        if (specimens is not null) return specimens;
        if (ctx.AutoResearcher is null) return null;

        // Nothing cached. Research the FORM itself, then re-mine.
        if (ctx.Language.FormExamplesQueryTemplates.Count == 0)
            return null;
        // Queries are built in order: each language example template applied to the form (empty
        // results skipped), then "form topic", then "form category" for up to two categories.
        var queries = new List<string>();
        foreach (var template in ctx.Language.FormExamplesQueryTemplates)
        {
            var query = Format(template, form);
            if (query.Length > 0) queries.Add(query);
        }

        // Form + topic compound, and form + each topic category.
        queries.Add(form + " " + topic);
        foreach (var category in TopicCategories(ctx, topic))
            queries.Add(form + " " + category);

        var newIds = new HashSet<uint>();
        // Article ids are snapshotted before research. newIds grows after every query with the
        // articles added since, and is passed on so those articles count as specimens even when
        // their subject does not name the form.
        var before = new HashSet<uint>(ctx.Articles.All.Select(a => a.Id));
        int researched = 0;
        foreach (var query in queries)
        {
            tracer.Record(TraceKind.TemplateFallback,
                $"form structure not in the definition → " +
                $"researching specimens: \"{query}\"");
            // Research returns how many articles it added, and the total decides whether the
            // stores are rebuilt after the loop.
            researched += ctx.AutoResearcher.Research(query, form, tracer);
            foreach (var a in ctx.Articles.All)
                if (!before.Contains(a.Id)) newIds.Add(a.Id);

            // Accumulate researched specimens and re-mine.
            specimens = MineSpecimens(
                ctx, form, topicKind, newIds, tracer, proposalOptions);
            // The loop stops at the first query whose new articles let mining corroborate a
            // structure. Later queries are not run.
            if (specimens is not null) break;
        }

        // The rebuilds run once, after the whole loop, and only when at least one article was
        // added.
        if (researched > 0)
        {
            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();
        }
        return specimens;
    }

    internal static IReadOnlyList<string> TopicCategories(
        Context ctx,
        string topic)
    {
        // The category is whatever the topic's definition points at via
        // IS-A: the last word of each object.
        var keys = SubstrateSubjectQuery.ResolveSubjectKeys(
            ctx.AsComposerContext(), topic, topic.ToLowerInvariant());

        // Words already covered by the topic are not categories.
        var skip = new HashSet<string>(StringComparer.Ordinal);
        // Every word of the topic is skipped as a category, whatever its length or class.
        foreach (var w in topic.ToLowerInvariant().Split(' ',
                     StringSplitOptions.RemoveEmptyEntries))
            skip.Add(w);

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstIdx = new Dictionary<string, int>(StringComparer.Ordinal);
        // A record returned under two keys is counted once for each key.
        foreach (var key in keys)
        foreach (var record in ctx.GrammarTriples.Query(key))
        {
            // Only IS-A records with an object count, and only the last word of that object is
            // kept.
            if (record.Relation != TripleRelation.IsA)
                continue;
            if (record.Obj is null) continue;
            var words = record.Obj.Surface.Split(
                ' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var last = FormPatternMiner.TrimWordPunctuation(
                words[^1]).ToLowerInvariant();
            // Candidate words shorter than three letters, words from the topic and the language's
            // topic-anchor stopwords are all dropped.
            if (last.Length < 3 || skip.Contains(last)) continue;
            if (ctx.Language.IsTopicAnchorStopword(last))
                continue;
            if (counts.TryGetValue(last, out var c))
                counts[last] = c + 1;
            else
            {
                counts[last] = 1;
                // firstIdx records the order in which each category was first seen, for
                // tie-breaking. Example: objects "a polish physicist", "a chemist" and "a
                // physicist" give physicist 2 and chemist 1, so the result is ["physicist",
                // "chemist"].
                firstIdx[last] = firstIdx.Count;
            }
        }

        // Most supported category, first-learned tie-break.
        return counts.Keys
            .OrderByDescending(w => counts[w])
            .ThenBy(w => firstIdx[w])
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// The topic's own document kind: a language ontology fact (the
    /// topic is_a <c>person</c> / is_at a <c>city</c>). No category
    /// list is scanned.
    /// </summary>
    internal static string? TopicKind(Context ctx, string topic)
    {
        // A gendered referent is a person for dynamic-form target typing.
        var kindWords = topic.ToLowerInvariant();
        // The gender check runs only when the language defines a person kind.
        if (ctx.Language.PersonKind.Length > 0)
        {
            var gender = Tokens.Gender.Unknown;
            // The whole lowercase topic is first looked up as a compound, and its gender is read
            // with the compound fallback.
            if (ctx.Compounds.TryLookup(kindWords) is { } subjectCompound)
            {
                gender = ctx.Vocab.GenderWithCompoundFallback(
                    subjectCompound, ctx.Compounds);
            }
            // When the compound gives no gender, the first topic word with a masculine or feminine
            // lexical gender decides it.
            if (gender == Tokens.Gender.Unknown)
            {
                foreach (var kw in kindWords.Split(
                    ' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!ctx.Vocab.TryGetId(kw, out var wid)) continue;
                    var lexGender = ctx.Vocab.GenderOf(wid);
                    if (lexGender is Tokens.Gender.Masculine or
                        Tokens.Gender.Feminine)
                    {
                        gender = lexGender;
                        break;
                    }
                }
            }
            // Any masculine or feminine result makes the topic a person, before any anchor noun or
            // triple is checked.
            if (gender is Tokens.Gender.Masculine or Tokens.Gender.Feminine)
                return ctx.Language.PersonKind;
        }

        // A kind anchor noun in the topic itself, else two agreeing
        // IS-A edges from the topic's own definition.
        var kindAnchors = ctx.Language.KindAnchorNouns;
        // The anchor checks run only when the language defines kind anchor nouns.
        if (kindAnchors.Count > 0)
        {
            foreach (var word in kindWords.Split(
                ' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A topic word that is itself an anchor key returns its mapped kind at once,
                // without consulting any triples.
                if (kindAnchors.TryGetValue(word, out var anchoredKind))
                    return anchoredKind;
            }

            var kindCounts = new Dictionary<string, int>(
                StringComparer.Ordinal);
            // Only IS-A records whose subject surface or key equals the whole lowercase topic are
            // used. A record returned by both queries counts once for each query.
            foreach (var record in ctx.GrammarTriples
                         .QueryAllBySurface(kindWords)
                         .Concat(ctx.GrammarTriples.QueryByHead(kindWords)))
            {
                if (record.Relation != TripleRelation.IsA ||
                    record.Obj is null) continue;
                if (!string.Equals(record.Subj.Surface.ToLowerInvariant(),
                                   kindWords, StringComparison.Ordinal) &&
                    !string.Equals(record.Subj.Key(),
                                   kindWords, StringComparison.Ordinal))
                    continue;
                foreach (var word in record.Obj.Surface.ToLowerInvariant().Split(
                             ' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!kindAnchors.TryGetValue(word, out var anchoredKind))
                        continue;
                    var corroborated = kindCounts.GetValueOrDefault(anchoredKind) + 1;
                    // Each record casts at most one vote, for the first anchor word in its object.
                    // The second vote for the same kind returns it. A single IS-A edge is never
                    // enough.
                    if (corroborated >= 2) return anchoredKind; // two agreeing learned edges
                    kindCounts[anchoredKind] = corroborated;
                    break;
                }
            }
        }

        // Place-hood corroborates only from facts locating something AT
        // the topic itself.
        if (ctx.Language.PlaceKind.Length > 0)
        {
            // Place-hood needs two at-location records whose object equals the topic, matched by
            // surface or key. No anchor noun is consulted here.
            int corroborated = 0;
            foreach (var record in ctx.GrammarTriples
                         .QueryReverse(kindWords)
                         .Concat(ctx.GrammarTriples.QueryReverseByHead(kindWords)))
            {
                if (record.Relation != TripleRelation.AtLoc ||
                    record.Obj is null) continue;
                if (!string.Equals(record.Obj.Surface.ToLowerInvariant(),
                                   kindWords, StringComparison.Ordinal) &&
                    !string.Equals(record.Obj.Key(),
                                   kindWords, StringComparison.Ordinal)) continue;
                if (++corroborated >= 2)
                    return ctx.Language.PlaceKind;
            }
        }
        // null means no kind, and MineSpecimens then mines the typed pools before the untagged
        // ones.
        return null;
    }

    /// <summary>
    /// Specimens of <paramref name="form"/> from the URL/search cache and
    /// from article corpora whose subject names the form, mined into a
    /// corroborated section structure. Candidate structures are collected
    /// into <paramref name="proposalOptions"/> along the way.
    /// </summary>
    private static (IReadOnlyList<DocumentSection> Sections, int Corroboration)? MineSpecimens(
        Context ctx,
        string form,
        string? topicKind,
        HashSet<uint>? alsoInclude,
        Tracer tracer,
        List<IReadOnlyList<DocumentSection>> proposalOptions)
    {
        // The form words are lowercased, which ContainsPhrase requires for its case-sensitive
        // compare.
        var formWords = form.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // all holds every accepted specimen, up to twelve. kindTagged holds pages whose key names
        // the topic's kind. filtered holds untagged pages, kind-matched pages and form articles.
        // specimenPoolByKind groups every tagged page by its kind.
        var all = new List<IReadOnlyList<string>>();
        var kindTagged = new List<IReadOnlyList<string>>();
        var filtered = new List<IReadOnlyList<string>>();
        var specimenPoolByKind =
            new Dictionary<string, List<IReadOnlyList<string>>>(
                StringComparer.Ordinal);
        // seenKeys holds page keys and article cache file names, compared case-insensitively, so
        // one source is never taken twice.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Candidates are added until the shared list holds three. Entries made earlier in Try
        // count toward that limit. A candidate is skipped when its lowercase headings joined by
        // "|" match an existing option.
        void CollectProposalOptions(List<IReadOnlyList<string>> pool)
        {
            foreach (var structure in FormPatternMiner.MineCandidateStructures(
                         pool, form, ctx.Language, ctx.Vocab))
            {
                if (proposalOptions.Count >= 3) return;
                var signature = string.Join("|",
                    structure.Select(s => s.Heading.ToLowerInvariant()));
                if (!proposalOptions.Any(o => string.Join("|",
                        o.Select(s => s.Heading.ToLowerInvariant())) == signature))
                    proposalOptions.Add(structure);
            }
        }

        // 1. Search + URL caches — pages whose key names a kind first.
        var matchingPages = ctx.RawBlocks.FindCached(formWords);
        // Pages whose key names a kind are taken before untagged ones, so tagged specimens are not
        // crowded out by the twelve-specimen cap.
        var sectioned = matchingPages
            .Where(p => SpecimenKind(p.Key, ctx.Language) is not null);
        var unsectioned = matchingPages
            .Where(p => SpecimenKind(p.Key, ctx.Language) is null);
        foreach (var page in sectioned.Concat(unsectioned))
        {
            // The twelve-specimen cap covers cached pages and articles together, so pages can use
            // up the whole allowance.
            if (all.Count >= 12) break;
            if (!seenKeys.Add(page.Key)) continue;
            all.Add(page.Blocks);

            var stem = SpecimenKind(page.Key, ctx.Language);
            // A tagged page joins its kind's pool whatever the topic's kind is. That pool is mined
            // for candidates only when the topic has no kind.
            if (stem is not null)
            {
                if (!specimenPoolByKind.TryGetValue(stem, out var kindPool))
                {
                    kindPool = [];
                    specimenPoolByKind[stem] = kindPool;
                }

                kindPool.Add(page.Blocks);
            }

            // A tagged page of a different kind goes only into all, and so reaches only the
            // candidate list.
            if (stem is null)
            {
                // Untagged specimen of the form.
                filtered.Add(page.Blocks);
            }
            else if (topicKind is not null &&
                     string.Equals(stem, topicKind, StringComparison.Ordinal))
            {
                filtered.Add(page.Blocks); // kind-matched, broad class
                kindTagged.Add(page.Blocks); // kind-tagged, corroborating
            }
        }

        // 2. Article corpora whose subject names the form (or that were
        //    just researched).
        foreach (var article in ctx.Articles.All)
        {
            if (all.Count >= 12) break;
            // An article qualifies when its subject contains the form words as a contiguous
            // phrase, or when it was added by research in this request.
            if (!ContainsPhrase(
                    ctx.Vocab.Surface(article.Subject.SurfaceId), formWords) &&
                !(alsoInclude is not null && alsoInclude.Contains(article.Id)))
                continue;
            // The file name of the article's cache path is its key in seenKeys, so an article
            // whose file name matches a page key already taken is skipped.
            var path = IngestHelpers.CachePathForSource(article.Source, null);
            if (!seenKeys.Add(Path.GetFileName(path))) continue;
            // Articles without stored raw blocks are skipped and do not count toward the cap.
            var raw = ctx.RawBlocks.GetRawBlocks(article);
            if (raw is null) continue;
            all.Add(raw);
            filtered.Add(raw);
        }

        tracer.Record(TraceKind.TemplateFallback,
            $"{all.Count} specimen candidates for \"{form}\" " +
            $"({filtered.Count} kind-matched, {kindTagged.Count} tagged)");
        // Candidates are gathered from the most specific pool first: kind-tagged, then each typed
        // pool in TopicKinds order when the kind is unknown, then filtered, then all. Since the
        // list stops at three, the earlier pools dominate.
        CollectProposalOptions(kindTagged);

        // Without a topic kind, typed pools are mined before the rest.
        if (topicKind == null)
        {
            foreach (var kind in ctx.Language.TopicKinds)
            {
                if (specimenPoolByKind.TryGetValue(kind, out var typedPool))
                    CollectProposalOptions(typedPool);
            }
        }

        CollectProposalOptions(filtered);
        CollectProposalOptions(all);

        // Only kind-tagged and then filtered pools are mined for a corroborated structure, and
        // each needs at least two specimens. all feeds candidates only.
        foreach (var (pool, label) in new[]
        {
            (kindTagged, "kind-tagged"),
            (filtered, topicKind is null ? "untagged" : "kind-matched"),
        })
        {
            if (pool.Count < 2) continue;
            var mined = FormPatternMiner.MineSectionSpecimens(
                pool, form, ctx.Language, ctx.Vocab);
            if (mined is not null)
            {
                tracer.Record(TraceKind.TemplateFallback,
                    $"{label} specimens corroborate");
                return mined;
            }
        }

        // null leads the caller to research more specimens or to fall back to the candidate
        // outlines.
        return null;
    }

    /// <summary>
    /// The document kind encoded in a specimen cache key: the kind
    /// anchor the key names ("resume_&lt;kind&gt;.json").
    /// </summary>
    internal static string? SpecimenKind(
        string key,
        ILanguage language)
    {
        // The lowercased key is split on underscores, hyphens, dots and slashes. The first piece
        // equal to one of the language's kinds wins. "a_b.json" yields the pieces a, b and json.
        if (language.TopicKinds.Count == 0) return null;
        foreach (var word in key.ToLowerInvariant().Split(
                     new[] { '_', '-', '.', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var kind in language.TopicKinds)
                if (string.Equals(word, kind, StringComparison.Ordinal))
                    return kind;
        }
        return null;
    }

    internal static bool ContainsPhrase(string surface, IReadOnlyList<string> phrase)
    {
        // The surface is lowercased but the phrase is not, so callers pass lowercase words. An
        // empty phrase, or one longer than the surface, returns false.
        if (phrase.Count == 0) return false;
        var words = surface.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Matching is contiguous and exact per word. "Short Story Awards" contains
        // ["short","story"] at position 0 but not ["story","short"].
        for (int i = 0; i <= words.Length - phrase.Count; i++)
        {
            bool ok = true;
            for (int j = 0; j < phrase.Count; j++)
            {
                if (!string.Equals(words[i + j], phrase[j], StringComparison.Ordinal)) { ok = false; break; }
            }
            if (ok) return true;
        }
        return false;
    }

    private static List<string> CollectRawBlocks(
        Context ctx,
        IReadOnlyList<uint> articleIds)
    {
        // Blocks follow the order of articleIds. Ids no longer in the store, and articles with no
        // raw blocks, add nothing.
        var blocks = new List<string>();
        foreach (var id in articleIds)
        {
            var article = ctx.Articles.Get(id);

            if (article is { } kept)
            {
                // RAW lines: heading markers + case + body blocks
                // are the layout signal the miner needs.
                var raw = ctx.RawBlocks.GetRawBlocks(kept);
                if (raw is not null) blocks.AddRange(raw);
            }
        }
        return blocks;
    }

    private static List<string> CollectFormStructureBlocks(
        Context ctx,
        IReadOnlyList<uint> articleIds,
        string form)
    {
        // The result starts with the articles' raw blocks, so the page lookups below only add to
        // it.
        var blocks = CollectRawBlocks(ctx, articleIds);

        void AddCached(IReadOnlyList<string> probe)
        {
            foreach (var page in ctx.RawBlocks.FindCached(probe))
                if (page.Blocks.Count > 0)
                    blocks.AddRange(page.Blocks);
        }

        // Primary: the full form phrase.
        var formWords = form.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (formWords.Length == 0) return blocks;

        // Every cached page matching the full form phrase contributes all its blocks. Pages with
        // no blocks are skipped.
        AddCached(formWords);

        // Secondary: a compound form retries its head noun only.
        if (blocks.Count == 0 && formWords.Length > 1)
        {
            // The head-noun retry runs only when neither articles nor full-phrase pages gave a
            // single block.
            var head = formWords[^1];
            // The head must have three or more letters and must not be an adverb, determiner,
            // preposition, conjunction, auxiliary or pronoun.
            bool contentCandidate = head.Length >= 3;
            if (contentCandidate)
            {
                var cls = ctx.Language.Classify(head);
                contentCandidate = !(cls is OpClass.Adverb
                    or OpClass.Det
                    or OpClass.Prep
                    or OpClass.Conj
                    or OpClass.Aux
                    or OpClass.Pron);
            }
            if (contentCandidate)
                AddCached(new[] { head });
        }

        return blocks;
    }

    /// <summary>
    /// Articles for the form: the form itself (researched when unknown),
    /// else its NP head, else research of the head's example queries.
    /// </summary>
    private static IReadOnlyList<uint> ResolveFormArticles(
        Context ctx,
        string form,
        string gapOrigin,
        Tracer tracer)
    {
        // gapOrigin is the full prompt from Try, passed on to every research call as the origin of
        // the gap.
        var primary = ResolveWithResearch(ctx, form, gapOrigin, tracer);
        if (primary.Count > 0) return primary;

        var formWords = form.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single-word form has no separate head, so the first result, possibly empty, is final.
        if (formWords.Length < 2) return primary;

        var head = formWords[^1];
        if (head.Length < 3) return primary;

        // Function words only (never hard-coded domain nouns).
        var cls = ctx.Language.Classify(head);
        if (cls is OpClass.Adverb or OpClass.Det or OpClass.Prep
            or OpClass.Conj or OpClass.Aux or OpClass.Pron)
            return primary;

        if (string.Equals(head, form, StringComparison.OrdinalIgnoreCase))
            return primary;

        // A known NP head wins WITHOUT network research.
        var known = ArticleResolver.ArticleIdsForSubject(
            head, ctx.AsResolverContext());
        // A head noun already in the store resolves locally and ends the search with no network
        // call.
        if (known.Count > 0)
        {
            tracer.Record(TraceKind.TemplateFallback,
                $"form \"{form}\" unresolved → known NP head \"{head}\"");
            return known;
        }

        // Research only the head's example queries — never the
        // (form, topic) compound.
        if (ctx.AutoResearcher is null ||
            ctx.Language.FormExamplesQueryTemplates.Count == 0)
            return primary;

        // Each example template is filled with the head and researched in turn. After each one,
        // the full form is resolved first and then the head, and the first non-empty result
        // returns.
        foreach (var template in ctx.Language.FormExamplesQueryTemplates)
        {
            var examples = Format(template, head);
            if (examples.Length == 0) continue;
            tracer.Record(TraceKind.TemplateFallback,
                $"form \"{form}\" unresolved → head examples \"{examples}\"");
            var added = ctx.AutoResearcher.Research(examples, gapOrigin, tracer);
            // The rebuilds run after each template whose research added articles, before the next
            // resolve.
            if (added > 0 && ctx.Maintenance is not null)
            {
                ctx.Maintenance.RebuildEntityStore();
                ctx.Maintenance.RebuildNgramOracle();
            }
            var researched = ArticleResolver.ArticleIdsForSubject(
                form, ctx.AsResolverContext());
            if (researched.Count > 0) return researched;

            var byHead = ArticleResolver.ArticleIdsForSubject(
                head, ctx.AsResolverContext());
            if (byHead.Count > 0) return byHead;
        }
        // Nothing found by any path returns the first, empty, result.
        return primary;
    }

    private static IReadOnlyList<Brabevex.Engine.Tokens.TokenId> TopicTokens(
        Context ctx,
        string topic)
    {
        var tokens = new List<Brabevex.Engine.Tokens.TokenId>();
        var key = topic.ToLowerInvariant();
        // The whole topic's compound token comes first when it exists, followed by one token per
        // topic word known to the vocabulary. Unknown words are skipped.
        if (ctx.Compounds.TryLookup(key) is { } ckey)
            tokens.Add(Brabevex.Engine.Tokens.TokenId.From(ckey, 0));
        foreach (var w in key.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (ctx.Vocab.TryGetId(w, out var wid))
                tokens.Add(Brabevex.Engine.Tokens.TokenId.From(wid, 0));
        }
        return tokens;
    }

    private static Result ComposeDocument(
        Context ctx,
        WriteRequestShape request,
        IReadOnlyList<DocumentSection> sections,
        ComposerKnobs knobs,
        Tracer tracer,
        bool substrateOnly = false)
    {
        // Deterministic fact pool; volume scales with the number of
        // sections so no section starves.
        int poolLimit = Math.Max(12, 4 * sections.Count);

        // Write path never uses the garden insight dump.
        var writeKnobs = knobs with { Insights = false, LowQualityInsights = false };

        // Both branches build the same pool. Only substrateOnly decides whether the topic may be
        // researched first.
        var pool = substrateOnly
            ? BuildWriteFactPool(
                ctx,
                request.Topic,
                poolLimit: poolLimit,
                writeKnobs,
                tracer,
                researchTopic: false)
            : BuildWriteFactPool(
                ctx,
                request.Topic,
                poolLimit: poolLimit,
                writeKnobs,
                tracer,
                researchTopic: true);

        // With no topic facts at all, the document declines before any routing or gap research.
        if (pool.Sentences.Count == 0)
        {
            tracer.Record(TraceKind.TemplateFallback,
                "no topic facts to fill the document → honest decline");
            return new Result(
                Format(ctx.Language.WriteTopicDeclineTemplate,
                       request.Topic),
                request.Topic);
        }

        // Every pool sentence is tagged with the section its source article's subject names, then
        // routed. Buckets align with sections by index, and routed counts the sentences placed in
        // sections.
        var (sectionBuckets, overview, routed) = RouteToSections(
            WithProvenanceHomes(ctx, pool, sections), sections, request.Topic, tracer);

        // Section gaps are filled by research on the section's own role
        // words, never by a hardcoded phrase.
        var sectionGaps = new List<string>();
        // genericGapAnchors collects the role words of every non-framing section, filled or not.
        // They rank the related subjects used after research.
        var genericGapAnchors = new List<string>();
        // An outline made only of framing headings skips gap research and is evened out by
        // RebalanceFramingSections instead.
        var framingOnlyOutline = sections.Count > 0
            && sections.All(s => IsFramingSection(ctx, s.Heading));
        if (framingOnlyOutline)
        {
            tracer.Record(TraceKind.TemplateFallback,
                "framing-only outline → skip section-gap research");
        }

        // Gap research needs a researcher, a structure not learned purely from the substrate, and
        // an outline with at least one non-framing section.
        if (!substrateOnly && !framingOnlyOutline
            && ctx.AutoResearcher is not null)
        {
            // Undersupported structure → ONE subject-phrase repair query
            // for the whole artifact.
            if (routed * 4 < sections.Count)
            {
                // The repair query is added when fewer than a quarter of the sections received a
                // fact: with 8 sections and 1 routed, 4 < 8 adds "topic term". With 4 sections and
                // 1 routed, 4 < 4 is false and no query is added.
                var domainTerm = DominantDomainTerm(sections, request.Topic);
                if (domainTerm is not null)
                {
                    sectionGaps.Add(request.Topic + " " + domainTerm);
                }
            }

            for (int i = 0; i < sections.Count; i++)
            {
                // The role words are the heading's non-function words. A heading with none, or a
                // framing heading, adds no anchor and no query.
                var term = SectionRoleQueryWords(ctx, sections[i].Heading);
                if (term.Length == 0 || IsFramingSection(ctx, sections[i].Heading))
                    continue;
                foreach (var w in term.Split(
                             ' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!genericGapAnchors.Contains(w, StringComparer.Ordinal))
                        genericGapAnchors.Add(w);
                }

                // Sections that already hold facts supply anchors but no query of their own.
                if (sectionBuckets[i].Count > 0) continue;
                var query = request.Topic + " " + term;
                if (sectionGaps.Contains(query, StringComparer.OrdinalIgnoreCase))
                    continue;
                // The self-question is written to the trace only. The query itself is always
                // "topic role-words".
                if (ctx.Language.SectionSelfQuestionTemplate.Length > 0)
                {
                    tracer.Record(TraceKind.TemplateFallback,
                        "section \"" + sections[i].Heading + "\" asks itself: \"" +
                        Format(ctx.Language.SectionSelfQuestionTemplate,
                               term, request.Topic) + "\"");
                }
                // Duplicate queries are skipped case-insensitively, so two sections with the same
                // role words research once.
                sectionGaps.Add(query);
            }
        }

        if (sectionGaps.Count > 0)
        {
            // Queries can only be added inside the researcher check above, so AutoResearcher is
            // present whenever this list is non-empty.
            int researched = 0;
            foreach (var query in sectionGaps)
            {
                tracer.Record(TraceKind.TemplateFallback,
                    $"section gaps ({routed} routed) → " +
                    $"researching \"{query}\"");
                // Every query runs, and the added-article counts are summed for the single rebuild
                // below.
                researched += ctx.AutoResearcher!.Research(query, request.Topic, tracer);
            }
            if (researched > 0)
            {
                ctx.Maintenance?.RebuildEntityStore();
                ctx.Maintenance?.RebuildNgramOracle();
            }

            // Rebuild the pool and re-route, so the new articles' facts
            // can fill the gap.
            var afterPool = new List<(string Text, int SectionIdx)>();
            // The fresh pool does not research again. It picks up facts from the articles that
            // research just added.
            var stricterPoolAfter = BuildWriteFactPool(
                ctx,
                request.Topic,
                poolLimit: poolLimit,
                writeKnobs,
                tracer,
                researchTopic: false);
            // Fresh facts go before the original pool. RouteToSections drops repeated text, so a
            // sentence in both keeps the fresh copy's provenance home.
            afterPool.AddRange(WithProvenanceHomes(ctx, stricterPoolAfter, sections));
            afterPool.AddRange(WithProvenanceHomes(ctx, pool, sections));

            // Related subjects that carry the topic's words contribute
            // their facts, homed to the section their subject names.
            foreach (var key in RelatedSubjectSurfaces(ctx, request.Topic, genericGapAnchors))
            {
                // Each related subject, up to three, is homed to the section whose role words its
                // name carries most, or to none (-1).
                var home = SectionForSubject(ctx, key, sections);
                tracer.Record(TraceKind.ServingDecision,
                    $"domain pool for related subject " +
                    $"\"{key}\" (home: {(home >= 0 ? sections[home].Heading : "none")})");
                // The related subject's repaired paragraph of up to eight sentences is split into
                // clauses, then filtered for topic mention, debris and score.
                var relatedPool = FilterWriteTopicSentences(
                    ctx,
                    request.Topic,
                    ExpandPoolSentences(
                        ctx, ctx.ComposeRunner.RepairSubjectParagraph(key, 8, writeKnobs, tracer)),
                    tracer);
                foreach (var line in relatedPool.Sentences)
                    afterPool.Add((line, home));
            }

            // A final filter drops any entry, from either pool or a related subject, that does not
            // mention a topic content word.
            afterPool = afterPool
                .Where(entry => SentenceMentionsTopic(
                    entry.Text, request.Topic, ctx.Language))
                .ToList();
            // The re-route replaces the earlier buckets, overview and count completely.
            var (buckets2, overview2, routed2) = RouteToSections(
                afterPool, sections, request.Topic, tracer);
            sectionBuckets = buckets2;
            overview = overview2;
            routed = routed2;

            tracer.Record(TraceKind.TemplateFallback,
                $"post-research routing: {routed} routed");
        }

        // Ground the composed sentences clause by clause.
        if (substrateOnly || PoolTopicSentencesFromSubstrate(
                ctx,
                request.Topic,
                limit: 1,
                Tracer.Null()).Sentences.Count > 0)
            GroundSectionBodies(ctx, request.Topic, sectionBuckets, overview, tracer);
        // Grounding just above runs only when the structure came from the substrate, or a
        // one-sentence probe shows the substrate holds topic sentences. Spreading comes after it,
        // so empty sections are refilled from the overview that survived grounding.
        SpreadOverviewIntoEmptySections(sectionBuckets, overview, tracer);
        // Framing-only outlines then have all their units redistributed, which overrides the
        // per-section spread just done.
        if (framingOnlyOutline)
            RebalanceFramingSections(sectionBuckets, overview, tracer);

        for (int i = 0; i < sections.Count; i++)
        {
            // Each section's fact count, or its lack of facts, is logged as the document is
            // assembled.
            tracer.Record(TraceKind.TemplateFallback,
                "section \"" + sections[i].Heading + "\": " +
                (sectionBuckets[i].Count > 0
                    ? $"answered with {sectionBuckets[i].Count} fact(s)"
                    : "unanswered → left as outline"));
        }

        var prose = new StringBuilder();
        // The title reads "# Topic — Form" in title case.
        prose.Append("# ").Append(TitleCase(request.Topic))
             .Append(" — ").AppendLine(TitleCase(request.Form));

        // Document intro paragraph before the first learned section.
        if (overview.Count > 0)
        {
            // The overview paragraph appears only when unrouted facts remain, between the title
            // and the first section.
            prose.AppendLine();
            prose.AppendLine(JoinWriteSentences(overview));
        }

        for (int i = 0; i < sections.Count; i++)
        {
            // A leading determiner is stripped by the language.
            var heading = ctx.Language.StripLeadingDeterminer(
                sections[i].Heading);
            // Each section gets a "##" heading with its leading determiner stripped. A section
            // with no facts is emitted as a bare heading.
            prose.AppendLine();
            prose.Append("## ").AppendLine(TitleCase(heading));
            if (sectionBuckets[i].Count > 0)
                prose.AppendLine(JoinWriteSentences(sectionBuckets[i]));
        }
        // The trailing newline is trimmed from the assembled document.
        return new Result(prose.ToString().TrimEnd(), request.Topic);
    }

    internal static string JoinWriteSentences(IReadOnlyList<string> sentences)
    {
        // Each sentence gets terminal punctuation and blanks are dropped. The rest are joined with
        // single spaces into one paragraph.
        if (sentences.Count == 0) return string.Empty;
        var parts = new List<string>(sentences.Count);
        foreach (var s in sentences)
        {
            var t = EnsureSentenceTerminal(s);
            if (t.Length > 0) parts.Add(t);
        }
        return string.Join(' ', parts);
    }

    internal static string EnsureSentenceTerminal(string sentence)
    {
        // "Cats sleep" becomes "Cats sleep.", while "Really?" and "Done!" are unchanged. A blank
        // string returns empty.
        var t = sentence.Trim();
        if (t.Length == 0) return t;
        char tail = t[^1];
        if (tail is '.' or '!' or '?') return t;
        return t + ".";
    }

    /// <summary>
    /// Distribute facts that routed to no learned section into the
    /// empty sections, in order, up to three facts per receiving section.
    /// </summary>
    internal static void SpreadOverviewIntoEmptySections(
        List<string>[] buckets,
        List<string> overview,
        Tracer tracer)
    {
        // Nothing moves when the overview or the outline is empty.
        if (overview.Count == 0 || buckets.Length == 0) return;

        // Empty sections are filled in index order, which is outline order.
        var weakest = new List<int>();
        for (int i = 0; i < buckets.Length; i++)
            if (buckets[i].Count == 0) weakest.Add(i);
        if (weakest.Count == 0) return;

        int moved = 0;
        int j = 0;
        // Each empty section is filled to three before the next one gets any. Five overview facts
        // with sections 1 and 3 empty give section 1 three facts and section 3 two. Moved facts
        // are removed from the caller's overview list.
        while (overview.Count > 0 && j < weakest.Count)
        {
            int i = weakest[j];
            // Cap at three facts per section.
            int allowance = 3 - buckets[i].Count;
            if (allowance <= 0) { j++; continue; }
            var sentence = overview[0];
            overview.RemoveAt(0);
            buckets[i].Add(sentence);
            moved++;
            if (buckets[i].Count >= 3) j++;
        }

        if (moved > 0)
        {
            tracer.Record(TraceKind.ServingDecision,
                $"spread {moved} unrouted fact(s) into empty sections");
        }
    }

    /// <summary>
    /// Redistribute overview + all bucketed facts across the outline's
    /// sections when the form is entirely framing sections.
    /// </summary>
    internal static void RebalanceFramingSections(
        List<string>[] buckets,
        List<string> overview,
        Tracer tracer)
    {
        // The pool is the overview followed by every bucket in order, so the redistribution keeps
        // the facts' existing sequence.
        if (buckets.Length == 0) return;

        var pool = new List<string>();
        pool.AddRange(overview);
        foreach (var bucket in buckets)
            pool.AddRange(bucket);
        if (pool.Count == 0) return;

        // Nothing empty, or too little to spread.
        if (buckets.Count(b => b.Count == 0) == 0 || pool.Count < 2) return;

        // The caller's overview and buckets are emptied in place and refilled from the pool, with
        // no three-fact cap.
        overview.Clear();
        foreach (var bucket in buckets)
            bucket.Clear();

        // Three contiguous bodies: a head third, then half the rest,
        // then the remainder in the last section.
        if (buckets.Length >= 3 && pool.Count >= 3)
        {
            // With seven units: head = 2, rest = max(1, 5/2) = 2, and the last section gets the
            // remaining 3. Sections between index 1 and the last stay empty.
            int n = pool.Count;
            int head = Math.Max(1, n / 3);
            int rest = Math.Max(1, (n - head) / 2);
            int ix = 0;
            for (; ix < head && ix < n; ix++)
                buckets[0].Add(pool[ix]);
            for (int taken = 0; taken < rest && ix < n; taken++, ix++)
                buckets[1].Add(pool[ix]);
            for (; ix < n; ix++)
                buckets[^1].Add(pool[ix]);
        }
        else
        {
            // With fewer than three sections or units, units are dealt round-robin: five units
            // over two sections give indexes 0, 2 and 4 to the first and 1 and 3 to the second.
            for (int k = 0; k < pool.Count; k++)
                buckets[k % buckets.Length].Add(pool[k]);
        }

        tracer.Record(
            TraceKind.ServingDecision,
            $"rebalanced {pool.Count} unit(s) across {buckets.Length} framing section(s)");
    }

    /// <summary>
    /// Clause-ground every bucketed sentence. A multi-clause unit keeps
    /// only the clauses that verify; sentences with no accepted clause
    /// are removed.
    /// </summary>
    internal static void GroundSectionBodies(
        Context ctx,
        string topic,
        List<string>[] buckets,
        List<string> overview,
        Tracer tracer)
    {
        // The verification keys are the resolved subject keys, or the lowercase topic when none
        // resolve. The topic's last word is added, and the whole multi-word topic when missing:
        // "ada lovelace" adds "lovelace" and "ada lovelace".
        var keys = SubstrateSubjectQuery.ResolveSubjectKeys(
            ctx.AsComposerContext(), topic, topic.ToLowerInvariant()).ToList();
        if (keys.Count == 0) keys.Add(topic.ToLowerInvariant());
        var head = topic.ToLowerInvariant().Split(' ',
            StringSplitOptions.RemoveEmptyEntries);
        if (head.Length > 0 && !keys.Contains(head[^1], StringComparer.OrdinalIgnoreCase))
            keys.Add(head[^1]);
        if (head.Length > 1)
        {
            var whole = string.Join(' ', head);
            if (!keys.Contains(whole, StringComparer.OrdinalIgnoreCase)) keys.Add(whole);
        }

        // One verifier context is built for the whole call and shared by the overview and every
        // bucket.
        var verify = new SentenceVerifier.Context(
            Store: ctx.GrammarTriples,
            Vocab: ctx.Vocab,
            Compounds: ctx.Compounds,
            Entities: ctx.Entities,
            NgramOracle: ctx.NgramOracle,
            Language: ctx.Language);

        if (overview.Count > 0)
        {
            // The overview is replaced in place by its grounded units, so the caller's list
            // changes.
            var grounded = GroundWriteUnits(ctx, verify, overview, keys, tracer);
            overview.Clear();
            overview.AddRange(grounded);
        }

        for (int i = 0; i < buckets.Length; i++)
        {
            if (buckets[i].Count == 0) continue;
            // Empty buckets are skipped. Others are replaced in place by the units that survive
            // grounding.
            var grounded = GroundWriteUnits(ctx, verify, buckets[i], keys, tracer);
            buckets[i].Clear();
            buckets[i].AddRange(grounded);
        }
    }

    private static List<string> GroundWriteUnits(
        Context ctx,
        SentenceVerifier.Context verify,
        IReadOnlyList<string> units,
        IReadOnlyList<string> keys,
        Tracer tracer)
    {
        // Blank units are dropped, and kept units come back with terminal punctuation.
        var kept = new List<string>(units.Count);
        foreach (var unit in units)
        {
            if (string.IsNullOrWhiteSpace(unit)) continue;
            var clauses = ctx.Language.SplitSentences(unit);
            // A single-clause unit is kept or dropped whole, and every rejection is logged.
            if (clauses.Count <= 1)
            {
                var singleText = EnsureSentenceTerminal(unit);
                if (VerificationGate.Accepts(verify, singleText, keys))
                    kept.Add(singleText);
                else
                    tracer.Record(TraceKind.ParagraphSentenceDecision,
                        $"reject write unit: {TruncateWrite(singleText)}");
                continue;
            }

            var accepted = new List<string>();
            foreach (var clause in clauses)
            {
                var text = EnsureSentenceTerminal(clause);
                if (text.Length == 0) continue;
                if (VerificationGate.Accepts(verify, text, keys))
                    accepted.Add(text);
                else
                    tracer.Record(TraceKind.ParagraphSentenceDecision,
                        $"reject write clause: {TruncateWrite(text)}");
            }
            if (accepted.Count == 0) continue;

            // When every clause passes, the original trimmed unit is kept. Otherwise only the
            // passing clauses are joined: three clauses with two passing yield those two.
            kept.Add(accepted.Count == clauses.Count
                ? EnsureSentenceTerminal(unit.Trim())
                : string.Join(' ', accepted));
        }
        return kept;
    }

    /// <summary>
    /// Rank-and-cap the topic's substrate sentences and the repaired
    /// subject paragraph for a write request: topic-anchored, scored,
    /// near-duplicates dropped, capped at <paramref name="poolLimit"/>.
    /// </summary>
    private static SubjectParagraph BuildWriteFactPool(
        Context ctx,
        string topic,
        int poolLimit,
        ComposerKnobs writeKnobs,
        Tracer tracer,
        bool researchTopic)
    {
        // Topic research runs first, so both sources below already see any articles it added.
        if (researchTopic)
        {
            ResolveWithResearch(ctx, topic, topic, tracer);
        }

        // Both sources are asked for twice the limit to leave room for filtering: a limit of 12
        // requests up to 24 from each.
        var substratePool = PoolTopicSentencesFromSubstrate(
            ctx, topic, poolLimit * 2, tracer);
        var stricterPool = ctx.ComposeRunner.RepairSubjectParagraph(
            topic, poolLimit * 2, writeKnobs, tracer);
        // The runner's paragraph is split into write units before scoring.
        var poolExpanded = ExpandWritePoolUnits(ctx, stricterPool);
        var candidates = new List<(string Text, ComposedLine Line, int Score)>();
        var topicAnchored = false;
        // topicAnchored is shared by every Consider call. Once any sentence mentions the topic,
        // later sentences that open anaphorically pass without naming it.
        void Consider(SubjectParagraph src, bool requireTopic)
        {
            for (int i = 0; i < src.Sentences.Count; i++)
            {
                var text = EnsureSentenceTerminal(src.Sentences[i]);
                if (IsInsightDebris(text, ctx.Language)) continue;
                bool mentions = SentenceMentionsTopic(text, topic, ctx.Language);
                // The work MENTIONS the request; an anaphoric continuation
                // rides only once the topic is anchored.
                if (requireTopic && !mentions
                    && !(topicAnchored && IsAnaphoricWriteContinuation(text, ctx.Language)))
                    continue;
                // A negative score rejects the sentence even when the topic requirement is
                // relaxed.
                int score = ScoreWriteSentence(text, topic, ctx.Language);
                if (score < 0) continue;
                if (mentions) topicAnchored = true;
                // Runner units keep their verify stamp, article id, shape and source index.
                // Sentences beyond the line list are stamped "substrate" with no article.
                var line = i < src.Lines.Count
                    ? new ComposedLine
                    {
                        Sentence = text,
                        Verify = src.Lines[i].Verify,
                        ArticleId = src.Lines[i].ArticleId,
                        Shape = src.Lines[i].Shape,
                        SrcIdx = src.Lines[i].SrcIdx,
                    }
                    : new ComposedLine
                    {
                        Sentence = text,
                        Verify = "substrate",
                    };
                candidates.Add((text, line, score));
            }
        }

        Consider(substratePool, requireTopic: true);
        Consider(poolExpanded, requireTopic: true);
        // The requirement is relaxed only when nothing passed, the runner produced units and the
        // substrate produced none. Every runner unit is then reconsidered with only the score
        // check.
        if (candidates.Count == 0 &&
            poolExpanded.Sentences.Count > 0 &&
            substratePool.Sentences.Count == 0)
        {
            // No topic-anchored facts at all → relax as LAST resort.
            Consider(poolExpanded, requireTopic: false);
        }

        // Candidates are ordered by descending score. List.Sort is not stable, so equal scores do
        // not keep their source order.
        candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
        // When the best score is 12 or more, anything below 3 is dropped, which removes the short
        // facts scored 2. Otherwise every candidate is eligible.
        int floor = candidates.Count > 0 && candidates[0].Score >= 12 ? 3 : 0;
        var pool = new SubjectParagraph { Subj = topic, Key = topic };
        var addedWordSets = new List<HashSet<string>>();
        foreach (var (text, line, score) in candidates)
        {
            if (pool.Sentences.Count >= poolLimit) break;
            if (score < floor)
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    $"write pool drop below floor {floor} " +
                    $"(score {score}): {TruncateWrite(text)}");
                continue;
            }
            // A candidate with no content tokens is skipped without a trace line.
            var words = ContentTokens(text, ctx.Language);
            if (words.Count == 0) continue;
            bool nearDup = false;
            // A candidate is a near-duplicate when it shares 55% or more of its content tokens
            // with any kept sentence. {a,b,c,d} against {a,b,c,e} gives 3/5 = 0.6 and is dropped.
            foreach (var prior in addedWordSets)
                if (Jaccard(prior, words) >= 0.55)
                {
                    nearDup = true;
                    break;
                }
            if (nearDup)
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    $"write pool drop near-dup (score {score}): " +
                    $"{TruncateWrite(text)}");
                continue;
            }
            addedWordSets.Add(words);
            pool.Sentences.Add(text);
            pool.Lines.Add(line);
        }

        // Emitted and Total both equal the kept count, because the pool holds only the sentences
        // that survived.
        pool.Emitted = pool.Sentences.Count;
        pool.Total = pool.Sentences.Count;
        tracer.Record(TraceKind.ServingDecision,
            $"write fact pool: {pool.Sentences.Count} ranked sentence(s) " +
            $"(from {candidates.Count} candidates)");
        return pool;
    }

    /// <summary>
    /// Split pool sentences into write units: blank-line blocks first;
    /// a block that is a single sentence, spans lines, or is a long
    /// multi-clause passage stays one unit, a short multi-clause block is
    /// split into its sentences. Each unit keeps its line's verify stamp
    /// and article id; repeats are dropped.
    /// </summary>
    internal static SubjectParagraph ExpandWritePoolUnits(
        Context ctx,
        SubjectParagraph pool)
    {
        // An empty pool is returned as is.
        if (pool.Sentences.Count == 0) return pool;
        var expanded = new SubjectParagraph { Subj = pool.Subj, Key = pool.Key };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < pool.Sentences.Count; i++)
        {
            var sentence = pool.Sentences[i];
            // Each unit copies the verify stamp and article id of its source line. Sentences
            // beyond the line list get article 0 and the "substrate" stamp.
            var articleId = i < pool.Lines.Count ? pool.Lines[i].ArticleId : 0u;
            var verify = i < pool.Lines.Count ? pool.Lines[i].Verify : "substrate";
            // Blank-line blocks are handled first, so paragraphs in one sentence string become
            // separate units.
            foreach (var block in sentence.Split(new[] { "\n\n" }, StringSplitOptions.None))
            {
                var trimmed = block.Trim();
                if (trimmed.Length == 0) continue;
                var clauses = ctx.Language.SplitSentences(trimmed);
                // A block stays whole when it has one clause, contains a newline, or has two or
                // more clauses and at least 80 characters. "A. B." is five characters and splits
                // into "A." and "B.".
                if (clauses.Count <= 1 || trimmed.Contains('\n')
                    || clauses.Count >= 2 && trimmed.Length >= 80)
                {
                    // A kept multi-clause block is rebuilt from its clauses, each given terminal
                    // punctuation and joined with single spaces.
                    var unit = EnsureSentenceTerminal(clauses.Count <= 1
                        ? trimmed
                        : string.Join(' ', clauses
                            .Select(EnsureSentenceTerminal)
                            .Where(t => t.Length > 0)));
                    // Repeats are dropped case-insensitively across the whole pool, not just
                    // within one sentence.
                    if (unit.Length > 0 && seen.Add(unit))
                    {
                        expanded.Sentences.Add(unit);
                        expanded.Lines.Add(new ComposedLine
                        {
                            Sentence = unit,
                            Verify = verify,
                            ArticleId = articleId,
                        });
                    }
                }
                else
                {
                    foreach (var clause in clauses)
                    {
                        var unit = EnsureSentenceTerminal(clause);
                        if (unit.Length == 0 || !seen.Add(unit)) continue;
                        expanded.Sentences.Add(unit);
                        expanded.Lines.Add(new ComposedLine
                        {
                            Sentence = unit,
                            Verify = verify,
                            ArticleId = articleId,
                        });
                    }
                }
            }
        }
        // When nothing survives, the original pool is returned unchanged.
        if (expanded.Sentences.Count == 0) return pool;
        expanded.Emitted = expanded.Sentences.Count;
        expanded.Total = expanded.Sentences.Count;
        return expanded;
    }

    /// <summary>
    /// A sentence that opens with a pronoun, or with a determiner or
    /// preposition, continues the prior clause rather than carrying its
    /// own anchor.
    /// </summary>
    internal static bool IsAnaphoricWriteContinuation(
        string sentence,
        Brabevex.Engine.Language.ILanguage language)
    {
        if (string.IsNullOrWhiteSpace(sentence)) return false;
        var words = sentence.Trim().Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        // Only the first word counts, after trimming punctuation and lowercasing.
        var first = FormPatternMiner.TrimWordPunctuation(words[0])
            .ToLowerInvariant();
        if (first.Length == 0) return false;
        var cls = language.Classify(first);
        // A leading pronoun is always a continuation. A determiner needs at least two words, as in
        // "The end.", and a preposition needs three, so "In 1900." is not one.
        if (cls == OpClass.Pron) return true;
        if (cls == OpClass.Det && words.Length >= 2)
            return true;
        if (cls == OpClass.Prep && words.Length >= 3)
            return true;
        return false;
    }

    /// <summary>
    /// Relevance score for a single write-pool sentence. A higher score
    /// means a longer, more elaborated, more specific fact; -1 means the
    /// sentence must not enter the write pool at all (debris, incomplete
    /// claims, citations, bare restatements of the topic).
    /// </summary>
    internal static int ScoreWriteSentence(
        string sentence,
        string topic,
        ILanguage language)
    {
        // Any rejection returns -1. The checks run in order: blank, debris, incomplete claim, URL
        // or markup, under three words, bare restatement.
        if (string.IsNullOrWhiteSpace(sentence)) return -1;
        var text = sentence.Trim();
        if (IsInsightDebris(text, language)) return -1;
        if (Brabevex.Engine.Grammar.Generation.PredicateCompleteness
                .IsIncompleteRealizedClaim(text, language))
            return -1;
        if (text.Contains("http", StringComparison.OrdinalIgnoreCase)
            || text.Contains("www.", StringComparison.OrdinalIgnoreCase)
            || text.Contains('<') || text.Contains('>'))
            return -1;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3) return -1;

        // Reject a claim that only repeats the topic and bare nouns/verbs.
        if (IsBareVerbWriteClaim(words, topic, language))
            return -1;

        // A short claim ending on a noun or verb needs substance mid-claim.
        {
            // A sentence of five or fewer words ending in a common noun or verb needs an interior
            // scaffold noun, verb or all-digit word. Otherwise it is rejected.
            var tail = FormPatternMiner.TrimWordPunctuation(
                words[^1])
                .ToLowerInvariant();
            bool shortNominalEnd = words.Length <= 5
                && language.Classify(tail) is OpClass.CommonNoun or OpClass.Verb;
            if (shortNominalEnd)
            {
                bool midClaimSubstance = false;
                for (int i = 1; i < words.Length - 1; i++)
                {
                    var w = FormPatternMiner.TrimWordPunctuation(
                        words[i]).ToLowerInvariant();
                    if (w.Length == 0) continue;
                    var wCls = language.Classify(w);
                    if (wCls is OpClass.ScaffoldNoun or OpClass.Verb
                        || w.All(char.IsDigit))
                    {
                        midClaimSubstance = true;
                        break;
                    }
                }
                if (!midClaimSubstance) return -1;
            }
        }

        // A sentence of seven or fewer words whose tail after the first word is a bare stasis
        // predicate is rejected.
        if (words.Length <= 7 &&
            SubstrateEventComposer.IsBareStasisPredicate(
                string.Join(' ', words.Skip(1)), language))
            return -1;

        // A short fact, under six words or 36 characters, scores exactly 2 when it mentions the
        // topic and -1 when it does not.
        if (words.Length < 6 || text.Length < 36)
        {
            // A short valid fact may land, but MUST still be ABOUT the
            // topic.
            if (!SentenceMentionsTopic(text, topic, language)) return -1;
            return 2;
        }

        // The base score is word count plus a twelfth of the length: 12 words in 72 characters
        // start at 18, then gain 6 for reaching twelve words.
        int score = words.Length + text.Length / 12;

        // Punctuated (multi-clause) facts outrank flat ones.
        int depth = 0;
        // Commas, periods and semicolons are counted together. The final period counts, so one
        // comma plus the closing stop earns the +10.
        foreach (var ch in text)
            if (ch is ',' or '.' or ';') depth++;
        if (depth >= 2) score += 10;
        if (words.Length >= 12) score += 6;

        bool hasTopic = false;
        // The hasTopic flag is set by any determiner, and each determiner adds 2. Every all-digit
        // four-character word adds 3.
        foreach (var w in words)
        {
            var clean = FormPatternMiner.TrimWordPunctuation(w).ToLowerInvariant();
            if (language.Classify(clean) == OpClass.Det)
            {
                hasTopic = true;
                score += 2;
            }

            // A four-digit number (a year) anchors a chronological fact.
            if (clean.Length == 4 &&
                clean.All(char.IsDigit)) score += 3;
        }
        // No determiner in a sentence under ten words costs 6. Example: 10 words, 60 characters,
        // two determiners, one year, two punctuation marks and a topic mention give 10+5+10+4+3+4
        // = 36.
        if (!hasTopic && words.Length < 10) score -= 6;

        if (SentenceMentionsTopic(text, topic, language)) score += 4;
        return score;
    }

    /// <summary>
    /// True when the sentence opens with the topic's content words and the
    /// rest holds nothing but short nouns and verbs (or nothing at all).
    /// </summary>
    internal static bool IsBareVerbWriteClaim(
        string[] words,
        string topic,
        ILanguage language)
    {
        // Topic words are the lowercase topic's non-function words of two or more letters. A topic
        // with none can never be a bare claim.
        var topicWords = new List<string>();
        foreach (var tw in topic.ToLowerInvariant().Split(' ',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (tw.Length >= 2 &&
                !language.Classify(tw).IsFunction())
                topicWords.Add(tw);
        }
        if (topicWords.Count == 0 || words.Length == 0)
            return false;

        int pos = 0;
        int ti = 0;
        // The sentence must open with those topic words in order, with function words and
        // determiners skipped. Any other word ends the match as false.
        while (pos < words.Length && ti < topicWords.Count)
        {
            var w = FormPatternMiner.TrimWordPunctuation(words[pos])
                .ToLowerInvariant();
            pos++;
            if (w.Length == 0) continue;
            var cls = language.Classify(w);
            if (cls.IsFunction() || cls == OpClass.Det) continue;
            if (!string.Equals(w, topicWords[ti], StringComparison.Ordinal))
                return false;
            ti++;
        }
        // A sentence that ends before every topic word has been matched is not a bare claim.
        if (ti < topicWords.Count)
            return false;

        // The remainder's content words skip function words, determiners, pronouns and adverbs of
        // five or fewer letters.
        var content = new List<(string Word, OpClass Cls)>();
        for (; pos < words.Length; pos++)
        {
            var w = FormPatternMiner.TrimWordPunctuation(words[pos])
                .ToLowerInvariant();
            if (w.Length == 0) continue;
            var cls = language.Classify(w);
            if (cls.IsFunction() || cls == OpClass.Det || cls == OpClass.Pron)
                continue;
            if (cls == OpClass.Adverb && w.Length <= 5) continue;
            content.Add((w, cls));
        }
        // Nothing after the topic counts as bare. Example: for the topic "marie curie", "Marie
        // Curie worked." is bare when "worked" is classed as a verb.
        if (content.Count == 0)
            return true;

        // The claim is bare when every remaining content word is a common noun or verb of at most
        // twelve letters and not all digits.
        return content.All(c =>
            c.Cls is OpClass.CommonNoun or OpClass.Verb &&
            c.Word.Length <= 12 &&
            !c.Word.All(char.IsDigit));
    }

    /// <summary>
    /// A heading whose content words are all framing words of the
    /// language.
    /// </summary>
    internal static bool IsFramingSection(
        Context ctx,
        string heading)
    {
        // Words shorter than three letters and function words are ignored. A heading with no other
        // words is not framing.
        bool sawContent = false;
        foreach (var w in heading.ToLowerInvariant()
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (w.Length < 3
                || ctx.Language.Classify(w).IsFunction())
                continue;
            sawContent = true;
            // Any content word outside the language's framing words makes the heading a content
            // section.
            if (!ctx.Language.FramingHeadingWords.Contains(
                    w, StringComparer.OrdinalIgnoreCase))
                return false;
        }
        return sawContent;
    }

    private static HashSet<string> ContentTokens(string sentence, ILanguage language)
    {
        // Tokens are lowercased, trimmed of punctuation, at least three letters long and not
        // function words. They form the sets compared by Jaccard.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in sentence.ToLowerInvariant()
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = FormPatternMiner.TrimWordPunctuation(w);
            if (clean.Length < 3) continue;
            if (language.Classify(clean).IsFunction()) continue;
            set.Add(clean);
        }
        return set;
    }

    private static double Jaccard(HashSet<string> a, HashSet<string> b)
    {
        // An empty set scores 0, so it never counts as a near-duplicate.
        if (a.Count == 0 || b.Count == 0) return 0;
        int inter = 0;
        foreach (var w in a) if (b.Contains(w)) inter++;
        int union = a.Count + b.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    /// <summary>
    /// Drop any sentence that drifted OFF the request's topic, is insight
    /// debris, or is too thin a claim.
    /// </summary>
    internal static SubjectParagraph FilterWriteTopicSentences(
        Context ctx,
        string topic,
        SubjectParagraph pool,
        Tracer tracer)
    {
        // The checks run in order: debris, then topic mention, then score. Each drop is traced
        // with its reason.
        if (pool.Sentences.Count == 0) return pool;
        var filtered = new SubjectParagraph { Subj = pool.Subj, Key = pool.Key };
        for (int i = 0; i < pool.Sentences.Count; i++)
        {
            var sentence = EnsureSentenceTerminal(pool.Sentences[i]);
            if (IsInsightDebris(sentence, ctx.Language))
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    "write pool drop insight debris");
                continue;
            }
            if (!SentenceMentionsTopic(sentence, topic, ctx.Language))
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    "write pool drop off-topic: " + TruncateWrite(sentence));
                continue;
            }
            if (ScoreWriteSentence(sentence, topic, ctx.Language) < 0)
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    "write pool drop thin claim: " + TruncateWrite(sentence));
                continue;
            }
            // Kept sentences come back with terminal punctuation, together with their original
            // line entries.
            filtered.Sentences.Add(sentence);
            if (i < pool.Lines.Count) filtered.Lines.Add(pool.Lines[i]);
        }
        filtered.Emitted = filtered.Sentences.Count;
        filtered.Total = filtered.Sentences.Count;
        return filtered;
    }

    /// <summary>
    /// Separator rules and insight-section labels are not content.
    /// </summary>
    internal static bool IsInsightDebris(string sentence, ILanguage language)
    {
        // A blank sentence, a "---" separator, or any text containing the language's
        // insight-section label, matched case-insensitively, is debris.
        if (string.IsNullOrWhiteSpace(sentence)) return true;
        if (sentence.Contains("---", StringComparison.Ordinal)) return true;
        var label = language.InsightSectionLabel;
        if (label.Length > 0 && sentence.Contains(label, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// True when the sentence contains at least one content word of the
    /// topic (or the topic has no content words).
    /// </summary>
    internal static bool SentenceMentionsTopic(string sentence, string topic, ILanguage language)
    {
        // A blank sentence or topic never matches.
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(topic))
            return false;
        var topicWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in topic.ToLowerInvariant().Split(' ',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (w.Length >= 3 && !language.Classify(w).IsFunction())
                topicWords.Add(w);
        }
        // A topic with no content word of three or more letters matches any sentence.
        if (topicWords.Count == 0) return true;
        // The match is exact per trimmed, lowercased word, so "curies" does not count as "curie".
        foreach (var w in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = FormPatternMiner.TrimWordPunctuation(w).ToLowerInvariant();
            if (topicWords.Contains(clean)) return true;
        }
        return false;
    }

    /// <summary>
    /// A long string is cut to 77 characters plus "...", 80 in all.
    /// </summary>
    private static string TruncateWrite(string s)
        => s.Length > 80 ? s.Substring(0, 77) + "..." : s;

    /// <summary>
    /// Sentences about <paramref name="topic"/> composed directly from the
    /// grammar substrate: the records gathered for the topic's keys that
    /// the topic owns, spoken as events, then as prose, then record by
    /// record, until <paramref name="limit"/> sentences are collected.
    /// </summary>
    internal static SubjectParagraph PoolTopicSentencesFromSubstrate(
        Context ctx,
        string topic,
        int limit,
        Tracer tracer)
    {
        var pool = new SubjectParagraph { Subj = topic, Key = topic };
        // A limit of zero or less returns an empty pool at once.
        if (limit <= 0) return pool;

        var words = topic.ToLowerInvariant().Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        var head = words.Length > 0 ? words[^1] : topic.ToLowerInvariant();

        // The topic's own keys: the whole topic, its head noun, and its
        // content words.
        var gatherKeys = new List<string>();
        // Keys keep their insertion order and are never repeated. For "the eiffel tower" they are
        // "the eiffel tower", "tower" and "eiffel"; the determiner is skipped.
        void AddKey(string key)
        {
            if (key.Length == 0) return;
            if (!gatherKeys.Contains(key, StringComparer.Ordinal))
                gatherKeys.Add(key);
        }
        AddKey(topic.ToLowerInvariant());
        AddKey(head);
        foreach (var w in words)
        {
            if (w.Length < 2) continue;
            var wl = ctx.Language.Classify(w);
            if (wl is OpClass.Det or OpClass.Prep or OpClass.Conj or OpClass.Aux or OpClass.Pron) continue;
            AddKey(w);
        }

        // Records reached through several keys are kept once, compared on subject, relation, verb
        // and object surface.
        var seenCanon = new HashSet<string>(StringComparer.Ordinal);
        var gatheredAll = new List<GrammarTriples.Record>();
        foreach (var key in gatherKeys)
        {
            foreach (var g in SubstrateSubjectComposer.Gather(ctx.GrammarTriples, key, ctx.Language))
            {
                var canon = g.Subj.Surface + "|" + g.Relation + "|" + g.Verb +
                            "|" + g.Obj?.Surface;
                if (seenCanon.Add(canon)) gatheredAll.Add(g);
            }
        }
        if (gatheredAll.Count == 0) return pool;

        // Only records the topic owns, and no compositional-structure claims.
        var topicWords = new HashSet<string>(words, StringComparer.Ordinal);
        var owned = new List<GrammarTriples.Record>();
        foreach (var rec in gatheredAll)
        {
            // A record is kept only when its subject belongs to the topic and its verb is not one
            // of the language's composition verbs.
            if (TopicOwnsRecord(rec, topicWords, head) && !IsCompositionalStructureClaim(ctx, rec))
                owned.Add(rec);
        }
        if (owned.Count == 0) return pool;

        var grammar = BasePrimerGrammar.Value;

        // Name the work by the longest owned subject surface.
        var identity = topic.Trim();
        // The composers name the subject by the longest owned subject surface, which can be longer
        // than the topic as typed.
        foreach (var rec in owned)
        {
            if (rec.Subj.Surface.Length > identity.Length &&
                TopicOwnsRecord(rec, topicWords, head))
                identity = rec.Subj.Surface;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A unit is added only while slots remain, once per case-insensitive text, and only with a
        // non-negative score. Its article id is kept as provenance.
        void EmitUnit(string? text, uint articleId)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (pool.Sentences.Count >= limit) return;
            var unit = EnsureSentenceTerminal(text);
            if (unit.Length == 0 || !seen.Add(unit)) return;
            if (ScoreWriteSentence(unit, topic, ctx.Language) < 0)
            {
                tracer.Record(TraceKind.ParagraphSentenceDecision,
                    "section pool drop thin: " + TruncateWrite(unit));
                return;
            }
            pool.Sentences.Add(unit);
            pool.Lines.Add(new ComposedLine
            {
                Sentence = unit,
                Verify = "substrate",
                ArticleId = articleId,
            });
            pool.Emitted++;
            tracer.Record(TraceKind.ServingDecision,
                "section pool fact: " + unit);
        }

        // Event sentences are tried first and carry article 0, so they have no provenance home
        // when routed.
        foreach (var sentence in SubstrateEventComposer.ComposeEvents(
            grammar,
            identity,
            owned,
            ctx.Language,
            w => ctx.Vocab.TryGetId(w, out _),
            ctx.Vocab,
            ctx.NgramOracle))
        {
            if (pool.Sentences.Count >= limit) break;
            EmitUnit(sentence, 0);
        }

        // Prose composer, then a per-record read, only while slots are open.
        if (pool.Sentences.Count < Math.Min(3, limit))
        {
            // The prose composer runs only while fewer than min(3, limit) sentences are pooled.
            var prose = SubstrateEventComposer.ComposeProse(
                grammar,
                identity,
                owned,
                ctx.Language,
                w => ctx.Vocab.TryGetId(w, out _),
                "who",
                null,
                ctx.Vocab,
                ctx.NgramOracle);
            if (!string.IsNullOrWhiteSpace(prose))
            {
                foreach (var sentence in ctx.Language.SplitSentences(prose))
                {
                    if (pool.Sentences.Count >= limit) break;
                    EmitUnit(sentence, 0);
                }
            }
        }

        // The per-record pass fills any remaining slots, richest records first.
        if (pool.Sentences.Count < limit)
        {
            foreach (var r in owned.OrderByDescending(RecordWriteRichness))
            {
                if (pool.Sentences.Count >= limit) break;
                // Intransitive records with no modifiers or object, and has or attribute records
                // with neither object nor modifiers, would read as empty claims and are skipped.
                if (r.Relation == TripleRelation.DidIntrans &&
                    string.IsNullOrWhiteSpace(r.ModifiersJoined) &&
                    string.IsNullOrWhiteSpace(r.Obj?.Surface))
                    continue;
                if (r.Relation is TripleRelation.Has or TripleRelation.Attr &&
                    string.IsNullOrWhiteSpace(r.Obj?.Surface) &&
                    string.IsNullOrWhiteSpace(r.ModifiersJoined))
                    continue;
                var text = SubstrateSentenceComposer.ComposeSentence(
                    grammar,
                    r,
                    ctx.Language,
                    null,
                    w => ctx.Vocab.TryGetId(w, out _),
                    true);
                // Per-record sentences carry their record's article id, which WithProvenanceHomes
                // uses to pick a section.
                EmitUnit(text, r.ArticleId);
            }
        }

        // Total is set to the final count, and Emitted was advanced once per emitted unit.
        pool.Total = pool.Sentences.Count;
        return pool;
    }

    /// <summary>
    /// How much a record has to say: object words, modifiers, and a small
    /// bonus by relation.
    /// </summary>
    private static int RecordWriteRichness(GrammarTriples.Record record)
    {
        // Example: object "the royal navy" (3 words × 3 = 9), modifiers "in 1805" (7 characters)
        // and relation Did (+4) score 20.
        int score = 0;
        if (!string.IsNullOrWhiteSpace(record.Obj?.Surface))
            score += record.Obj.Surface.Split(
                ' ', StringSplitOptions.RemoveEmptyEntries).Length * 3;
        if (!string.IsNullOrWhiteSpace(record.ModifiersJoined))
            score += record.ModifiersJoined.Length;
        score += record.Relation switch
        {
            TripleRelation.Did => 4,
            TripleRelation.Has => 3,
            TripleRelation.IsA => 2,
            TripleRelation.Attr => 1,
            TripleRelation.DidIntrans => 0,
            _ => 2,
        };
        return score;
    }

    /// <summary>
    /// A record whose SUBJECT is neither the whole topic nor shares its
    /// head or words is a property of another subject and does not belong
    /// to the topic.
    /// </summary>
    private static bool TopicOwnsRecord(
        GrammarTriples.Record record,
        HashSet<string> topicWords,
        string head)
    {
        // Ownership holds when any of these is true: the subject equals the topic words joined,
        // the subject's last word equals the head, the whole subject is a topic word, or the
        // subject's last word is one.
        var subj = record.Subj.Surface.ToLowerInvariant();
        var subjWords = subj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (subjWords.Length == 0) return false;
        if (string.Equals(subj, string.Join(' ', topicWords), StringComparison.Ordinal))
            return true;
        if (string.Equals(subjWords[^1], head, StringComparison.Ordinal))
            return true;
        if (topicWords.Contains(subj)) return true;
        if (topicWords.Contains(subjWords[^1])) return true;
        // A one-word topic also owns any subject containing it: with the topic "tower", the
        // subject "tower bridge" is owned.
        return topicWords.Count == 1 && subjWords.Any(topicWords.Contains);
    }

    private static bool IsCompositionalStructureClaim(
        Context ctx,
        GrammarTriples.Record record)
    {
        // The match is exact on the lowercased verb against each composition verb.
        var verb = record.Verb.ToLowerInvariant();
        foreach (var v in ctx.Language.CompositionVerbs)
        {
            if (string.Equals(v, verb, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Expand pool sentences into their clauses before post-research
    /// routing. Each clause keeps its line's article id and verify stamp.
    /// Returns the original pool when nothing was split.
    /// </summary>
    internal static SubjectParagraph ExpandPoolSentences(
        Context ctx,
        SubjectParagraph pool)
    {
        // Unlike ExpandWritePoolUnits, there is no blank-line handling or length rule: every
        // multi-clause sentence is split.
        if (pool.Sentences.Count == 0) return pool;
        var expanded = new SubjectParagraph { Subj = pool.Subj, Key = pool.Key };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool split = false;
        for (int i = 0; i < pool.Sentences.Count; i++)
        {
            var sentence = pool.Sentences[i];
            // Provenance rides with each clause.
            var articleId = i < pool.Lines.Count ? pool.Lines[i].ArticleId : 0u;
            var stamp = i < pool.Lines.Count ? pool.Lines[i].Verify : "substrate";
            var clauses = ctx.Language.SplitSentences(sentence);
            // A single-clause sentence is trimmed but gets no added punctuation.
            if (clauses.Count <= 1)
            {
                var t = sentence.Trim();
                if (t.Length > 0 && seen.Add(t))
                {
                    expanded.Sentences.Add(t);
                    expanded.Lines.Add(new ComposedLine
                    {
                        Sentence = t,
                        Verify = stamp,
                        ArticleId = articleId,
                    });
                }
                continue;
            }
            split = true;
            foreach (var c in clauses)
            {
                var t = c.Trim();
                if (t.Length == 0) continue;
                // A split clause without terminal punctuation gets a period.
                if (t[^1] is not ('.' or '!' or '?')) t += ".";
                if (!seen.Add(t)) continue;
                expanded.Sentences.Add(t);
                expanded.Lines.Add(new ComposedLine
                {
                    Sentence = t,
                    Verify = stamp,
                    ArticleId = articleId,
                });
            }
        }
        if (expanded.Sentences.Count == 0) return pool;
        // The original pool is returned when nothing split and no line was dropped as blank or
        // repeated.
        if (!split && expanded.Sentences.Count == pool.Sentences.Count) return pool;
        expanded.Emitted = expanded.Sentences.Count;
        expanded.Total = expanded.Sentences.Count;
        return expanded;
    }

    /// <summary>
    /// Content words of a section heading — those that DESCRIBE the
    /// section's role — used as the research query's role term.
    /// </summary>
    internal static string SectionRoleQueryWords(
        Context ctx,
        string heading)
    {
        // Every non-function word is kept, whatever its length. IsFramingSection also drops words
        // under three letters.
        var content = new List<string>();
        foreach (var w in heading.ToLowerInvariant()
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var cls = ctx.Language.Classify(w);
            if (cls.IsFunction()) continue;
            content.Add(w);
        }
        return string.Join(' ', content);
    }

    /// <summary>
    /// Assign pool sentences to document sections by affinity, at most
    /// three facts per section. A sentence with no affinity anywhere goes
    /// to its provenance home section when it has one; the rest become
    /// the overview (capped).
    /// </summary>
    private static (List<string>[] Buckets, List<string> Overview, int Routed)
        RouteToSections(
            IReadOnlyList<(string Text, int SectionIdx)> sentences,
            IReadOnlyList<DocumentSection> sections,
            string topic,
            Tracer tracer)
    {
        // The topic's own words are ignored when scoring affinity, so they cannot pull a sentence
        // toward a section.
        var topicWords = new HashSet<string>(
            topic.ToLowerInvariant().Split(
                ' ', StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        // Each bucket matches the section at the same index.
        var buckets = new List<string>[sections.Count];
        for (int i = 0; i < buckets.Length; i++)
            buckets[i] = new List<string>();
        var overview = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int routed = 0;

        foreach (var (rawSentence, srcIdx) in sentences)
        {
            var sentence = rawSentence;
            // Exact text repeats are dropped case-insensitively. The first occurrence keeps its
            // provenance home.
            if (!seen.Add(sentence)) continue;

            // Sections with positive affinity are tried best first. List.Sort leaves the order of
            // ties unspecified.
            var candidates = new List<(int Section, int Score)>();
            for (int si = 0; si < sections.Count; si++)
            {
                int score = SectionAffinity(sentence, sections[si], topicWords);
                if (score > 0) candidates.Add((si, score));
            }
            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            bool placed = false;
            foreach (var (si, score) in candidates)
            {
                // A full section with three facts is passed over for the next best.
                if (buckets[si].Count >= 3) continue;
                buckets[si].Add(sentence);
                routed++;
                placed = true;
                tracer.Record(TraceKind.ServingDecision,
                    $"routed (affinity {score}) to " +
                    $"\"{sections[si].Heading}\": {sentence}");
                break;
            }

            // No heading affinity: the sentence's provenance home section.
            if (!placed && candidates.Count == 0 &&
                srcIdx >= 0 && srcIdx < sections.Count &&
                buckets[srcIdx].Count < 3)
            {
                // The provenance home is used only when no section scored at all. A sentence whose
                // scoring sections were all full goes to the overview instead.
                buckets[srcIdx].Add(sentence);
                routed++;
                placed = true;
                tracer.Record(TraceKind.ServingDecision,
                    $"routed (source-subject) to " +
                    $"\"{sections[srcIdx].Heading}\": {sentence}");
            }

            // The overview holds max(3, 2·sections+1) facts: five for two sections, three for an
            // empty outline. Later unplaced sentences are dropped.
            var overviewCap = Math.Max(3, sections.Count * 2 + 1);
            if (!placed && overview.Count < overviewCap)
                overview.Add(sentence);
        }

        return (buckets, overview, routed);
    }

    /// <summary>
    /// Tag every pool sentence with the section its source article's
    /// subject names (-1 when none).
    /// </summary>
    internal static List<(string Text, int SectionIdx)> WithProvenanceHomes(
        Context ctx,
        SubjectParagraph pool,
        IReadOnlyList<DocumentSection> sections)
    {
        var tagged = new List<(string Text, int SectionIdx)>(pool.Sentences.Count);
        for (int i = 0; i < pool.Sentences.Count; i++)
        {
            // A sentence without a line, with article 0, or whose article is no longer stored gets
            // -1.
            int idx = -1;
            if (i < pool.Lines.Count && pool.Lines[i].ArticleId != 0)
            {
                var source = ctx.Articles.Get(pool.Lines[i].ArticleId);
                if (source is not null)
                    idx = SectionForSubject(ctx,
                        ctx.Vocab.Surface(source.Subject.SurfaceId), sections);
            }
            tagged.Add((pool.Sentences[i], idx));
        }
        return tagged;
    }

    /// <summary>
    /// Returns the section whose own role words the subject's surface
    /// carries most, else -1.
    /// </summary>
    internal static int SectionForSubject(
        Context ctx,
        string subjectSurface,
        IReadOnlyList<DocumentSection> sections)
    {
        // The section whose role words the subject name contains most often wins.
        var subjectWords = subjectSurface.ToLowerInvariant().Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        int best = -1, bestScore = 0;
        for (int si = 0; si < sections.Count; si++)
        {
            var role = SectionRoleQueryWords(ctx, sections[si].Heading);
            int score = 0;
            foreach (var rw in role.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                foreach (var sw in subjectWords)
                    if (string.Equals(sw, rw, StringComparison.Ordinal))
                    {
                        score++;
                        break;
                    }
            // Only a strictly higher score replaces the best, so ties go to the earliest section
            // and zero matches give -1.
            if (score > bestScore)
            {
                bestScore = score;
                best = si;
            }
        }
        return best;
    }

    /// <summary>
    /// Subject keys related to a write topic: multi-word article subjects
    /// whose title contains EVERY word of <paramref name="topic"/> plus at
    /// least one more, skipping titles where every word is capitalised
    /// (other named individuals). Candidates rank by how many
    /// <paramref name="roleWords"/> they carry, then by order; at most
    /// three are returned.
    /// </summary>
    internal static List<string> RelatedSubjectSurfaces(
        Context ctx,
        string topic,
        IReadOnlyList<string>? roleWords = null)
    {
        // Articles are scanned in store order, and that order breaks affinity ties.
        var topicWords = topic.ToLowerInvariant().Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);

        var candidates = new List<(string Key, int Affinity, int Order)>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in ctx.Articles.All)
        {
            var full = ctx.Vocab.Surface(
                a.Subject.SurfaceId).ToLowerInvariant();
            // Single-word subjects are skipped.
            if (full.Length == 0 || !full.Contains(' ')) continue; // single word

            var fullWords = full.Split(
                ' ', StringSplitOptions.RemoveEmptyEntries);
            // Every topic word must appear as a whole word in the subject.
            bool allWords = true;
            foreach (var tw in topicWords)
            {
                bool ownsWord = false;
                foreach (var fw in fullWords)
                {
                    if (string.Equals(fw, tw, StringComparison.Ordinal))
                    {
                        ownsWord = true;
                        break;
                    }
                }
                if (!ownsWord)
                {
                    allWords = false;
                    break;
                }
            }
            // The subject must also have a different word count from the topic, so for "steam
            // engine" the subject "history of the steam engine" qualifies.
            if (!allWords || fullWords.Length == topicWords.Length) continue;

            // A title with every word capitalised names another
            // individual; skip it.
            var titleWords = ctx.Vocab.Display(a.Subject.SurfaceId)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The display form decides capitalisation: "Steam Engine Museum" is skipped, "History
            // of the steam engine" is kept.
            if (titleWords.Length >= 2 && titleWords.All(w =>
                    w.Length > 0 && char.IsUpper(w[0])))
                continue;

            // Dedupe & rank afterward
            if (!seenKeys.Add(full)) continue;
            // Affinity counts the role words present in the subject. Order is the insertion index,
            // used to break ties.
            int affinity = 0;
            if (roleWords is not null)
            {
                foreach (var rw in roleWords)
                    foreach (var fw in fullWords)
                        if (string.Equals(fw, rw, StringComparison.Ordinal))
                        {
                            affinity++;
                            break;
                        }
            }
            candidates.Add((full, affinity, candidates.Count));
        }

        // Section-matching subjects lead, capped for composition budget.
        return candidates
            .OrderByDescending(c => c.Affinity)
            .ThenBy(c => c.Order)
            .Take(3)
            .Select(c => c.Key)
            .ToList();
    }

    /// <summary>
    /// The term shared by the most learned sections (at least two),
    /// excluding the topic's own words; ties go to the first learned.
    /// Returns null when no term is corroborated.
    /// </summary>
    internal static string? DominantDomainTerm(
        IReadOnlyList<DocumentSection> sections,
        string topic)
    {
        var already = new HashSet<string>(StringComparer.Ordinal);
        // Generic = how many sections contain the term; most
        // corroborated across the document, then FIRST LEARNED.
        var genericness = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstIdx = new Dictionary<string, int>(StringComparer.Ordinal);
        // The topic's own words are never counted as domain terms.
        var wordsInTopic = topic.ToLowerInvariant().Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        int tix = 0;
        for (; tix < wordsInTopic.Length; tix++)
            already.Add(wordsInTopic[tix]);
        foreach (var sec in sections)
        {
            // A term counts once per section, however often it repeats there.
            var sectionSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in sec.Terms)
            {
                if (already.Contains(w) || !sectionSeen.Add(w)) continue;
                if (genericness.TryGetValue(w, out var g))
                {
                    genericness[w] = g + 1;
                }
                else
                {
                    genericness[w] = 1;
                    firstIdx[w] = firstIdx.Count;
                }
            }
        }
        string? best = null;
        foreach (var (w, g) in genericness)
        {
            // Example: terms [career, award], [career, family], [award] give career 2 and award 2.
            // The tie goes to career, which was learned first.
            if (g < 2) continue;   // uncorroborated unique word
            if (best is null || g > genericness[best] ||
                (g == genericness[best] && firstIdx[w] < firstIdx[best]))
                best = w;
        }
        return best;
    }

    /// <summary>
    /// How a learned section characterizes a pool sentence: the
    /// distinct content words the sentence shares with the section's
    /// heading words (weighted 3) and its within-article terms (weighted 1).
    /// </summary>
    internal static int SectionAffinity(
        string sentence,
        DocumentSection section,
        IReadOnlySet<string>? ignoreWords = null)
    {
        // Heading words are trimmed, lowercased and at least three letters long. Section terms are
        // compared as stored.
        var headingWords = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in section.Heading.Split(
                     ' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = FormPatternMiner.TrimWordPunctuation(w).ToLowerInvariant();
            if (clean.Length < 3)
                continue;
            headingWords.Add(clean);
        }
        var charWords = new HashSet<string>(section.Terms, StringComparer.Ordinal);

        int score = 0;
        var matched = new HashSet<string>(StringComparer.Ordinal);
        // Each distinct sentence word scores 3 when it is a heading word, otherwise 1 when it is a
        // term. Heading "Early Career" with terms {award, film} scores "Her early career included
        // a film award." as 3+3+1+1 = 8.
        foreach (var w in sentence.Split(
                     ' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = FormPatternMiner.TrimWordPunctuation(w).ToLowerInvariant();
            if (clean.Length < 3)
                continue;
            if (ignoreWords is not null && ignoreWords.Contains(clean)) continue;
            if (!matched.Add(clean)) continue;
            if (headingWords.Contains(clean)) score += 3;
            else if (charWords.Contains(clean)) score++;
        }
        return score;
    }

    private static IReadOnlyList<uint> ResolveWithResearch(
        Context ctx,
        string subject,
        string gapOrigin,
        Tracer tracer)
    {
        // A subject that resolves locally, or a context with no researcher, returns without any
        // research.
        var ids = ArticleResolver.ArticleIdsForSubject(subject, ctx.AsResolverContext());
        if (ids.Count > 0 || ctx.AutoResearcher is null) return ids;

        tracer.Record(TraceKind.TemplateFallback,
            $"\"{subject}\" unknown → researching before writing");
        int added = ctx.AutoResearcher.Research(subject, gapOrigin, tracer);
        // When the first research adds nothing, one leading "a ", "an " or "the " is stripped,
        // case-insensitively, and the shorter subject is researched: "The Hobbit" retries as
        // "Hobbit".
        if (added <= 0)
        {
            // Retry without a leading article.
            var stripped = subject.Trim();
            foreach (var det in new[] { "a ", "an ", "the " })
            {
                if (stripped.StartsWith(det, StringComparison.OrdinalIgnoreCase))
                {
                    stripped = stripped[det.Length..].Trim();
                    break;
                }
            }
            if (stripped.Length > 0 &&
                !string.Equals(stripped, subject, StringComparison.OrdinalIgnoreCase))
            {
                tracer.Record(TraceKind.TemplateFallback,
                    $"retry research under \"{stripped}\"");
                added = ctx.AutoResearcher.Research(stripped, gapOrigin, tracer);
            }
        }
        // The stores are rebuilt only when research added articles, and only when maintenance is
        // available.
        if (added > 0 && ctx.Maintenance is not null)
        {
            ctx.Maintenance.RebuildEntityStore();
            ctx.Maintenance.RebuildNgramOracle();
        }
        // The final resolve always uses the subject as given, not the stripped retry string.
        return ArticleResolver.ArticleIdsForSubject(subject, ctx.AsResolverContext());
    }

    /// <summary>
    /// An empty template yields an empty string without calling string.Format. Formatting uses the
    /// invariant culture, with the argument as {0}.
    /// </summary>
    private static string Format(string template, string arg)
        => template.Length == 0
            ? string.Empty
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            template, arg);

    /// <summary>
    /// This is the two-argument form, with {0} and {1} bound to the two strings. The empty-template
    /// rule is the same.
    /// </summary>
    private static string Format(string template, string arg0, string arg1)
        => template.Length == 0
            ? string.Empty
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            template, arg0, arg1);

    internal static string FormPhrase(ILanguage language, string form)
    {
        // The indefinite article is chosen from the form's first word, so "essay" can become "an
        // essay". An empty article leaves the bare form.
        var head = form.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? form;
        var article = language.IndefiniteArticle(head, null);
        return article.Length == 0 ? form : article + " " + form;
    }

    private static string TitleCase(string s)
    {
        // Only each word's first character is uppercased and the rest is kept. Runs of spaces
        // collapse to one, so "new  york city" becomes "New York City".
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].Length > 0)
                words[i] = char.ToUpperInvariant(words[i][0])
                           + words[i][1..];
        }
        return string.Join(' ', words);
    }
}
