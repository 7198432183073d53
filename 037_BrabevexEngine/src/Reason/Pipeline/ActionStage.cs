using System.Buffers;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// Stage 2b of <see cref="AnswerPipeline"/> — the grammar-action stage. A
/// lexeme→grammar interface over the <see cref="GrammarTriples.Store"/>, resolved through
/// the target <see cref="Brabevex.Engine.Language.ILanguage"/>. The pipeline calls
/// <see cref="Try"/>: parse the prompt's action shape in the target language; if it parses,
/// run it, emitting a citation-bearing, grammatical prose answer. The parse is the gate — a
/// non-action prompt parses to "not an action query" and the stage returns
/// <see langword="null"/>, falling through to the next stage over the identical store.
///
/// <para>Language-specific word classes (yes/no auxiliaries, interrogative pronouns,
/// past tense, causal verbs, possessive marker) are read from the target
/// <see cref="Brabevex.Engine.Language.ILanguage"/> backend.</para>
/// </summary>
public static class ActionStage
{
    /// <summary>
    /// Causal-chain expansion depth for polar yes/no action queries when there is no stored
    /// direct (subject, verb, …) edge. <c>1</c> replays the pre–multi-hop single-relation path;
    /// <c>2</c> yields at most one intermediate hop (subject --verb--> X --verb--> goal).
    /// </summary>
    public const int MaxCausalChainEdges = 2;

    /// <summary>
    /// Try to answer <paramref name="prompt"/> as an action query in the target
    /// <paramref name="ctx"/>'s language. Returns the grammatical prose answer (with
    /// <c>[n]</c> citations) or <see langword="null"/> when the prompt is a causal question,
    /// is not an action shape, or the substrate holds no in-shape evidence (the pipeline then
    /// falls through).
    /// </summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);
        // Causal questions such as "why …" are handed to a later stage. This stage returns null
        // for them before any parsing, even when the rest would parse as an action shape.
        string lower = ctx.Language.TrimSentenceTerminators(prompt.Trim()).ToLowerInvariant();
        foreach (string prefix in ctx.Language.CausalQuestionPrefixes)
        {
            if (lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }
        }

        ActionQuery? query = ParseActionQuery(prompt, ctx.Language, ctx.Vocab);
        if (query is null)
        {
            return null;
        }

        tracer.Record(TraceKind.Step, "stage 2b: action query parsed: " + query.GetType().Name);
        string? fact = TryActionQuery(ctx, query, tracer);
        if (fact is not null)
        {
            tracer.Record(TraceKind.Step, "stage 2b hit");
        }

        return fact;
    }

    /// <summary>
    /// The narrowed query SUBJECT for stage 1's generality path: for the action shapes
    /// stage 2b also serves (polar yes/no, object-for, typed object-for, subject-for) the
    /// subject (or, for subject-for, the object) surface the parse found. <c>null</c> when the
    /// prompt isn't one of those shapes — the caller falls back to the stage 1 classifier's
    /// own noun.
    /// </summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, Vocab.Vocab vocab, string prompt)
    {
        ActionQuery? query = ParseActionQuery(prompt, language, vocab);
        return query switch
        {
            ActionQuery.Polar { Subject: string subject } => subject,
            ActionQuery.ObjectFor { Subject: string subject } => subject,
            ActionQuery.ObjectForType { Subject: string subject } => subject,
            ActionQuery.SubjectFor { Object: string @object } => @object,
            _ => null,
        };
    }

    /// <summary>
    /// Parse <paramref name="prompt"/> into an <see cref="ActionQuery"/> via the target
    /// <see cref="Brabevex.Engine.Language.ILanguage"/> backend, or <see langword="null"/>. A
    /// pure function of <paramref name="prompt"/>, <paramref name="language"/>, and
    /// read-only <paramref name="vocab"/> interning — no reasoner state.
    /// </summary>
    public static ActionQuery? ParseActionQuery(string prompt, ILanguage language, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(vocab);

        // RootOf — the interned lemma (or interned surface) of a known word;
        // VerbLemma — the interned lemma, else the backend's verb lemmatization.
        string RootOf(string w)
        {
            if (!vocab.TryGetId(w, out uint id))
            {
                return w;
            }

            string lemma = vocab.Lemma(id);
            return lemma.Length > 0 ? lemma : vocab.Surface(id);
        }

        string VerbLemma(string w)
        {
            if (vocab.TryGetId(w, out uint id))
            {
                string lemma = vocab.Lemma(id);
                if (lemma.Length > 0)
                {
                    return lemma;
                }
            }

            return language.LemmatizeVerb(w, s => vocab.TryGetId(s, out _)) ?? w;
        }

        // Splitting on single spaces with empty entries removed collapses repeated spaces. Tabs
        // and other whitespace stay inside tokens.
        string[] words = language.TrimSentenceTerminators(prompt.Trim())
            .Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every shape below needs at least a pronoun or auxiliary, a subject or verb, and one more
        // token. The "words[2]" lookups further down rely on this minimum of three.
        if (words.Length < 3)
        {
            return null;
        }

        // "list <noun>'s ... <agentive noun>": the possessive marker (the language's own
        // PossessiveMarker) suffixed to a token after the first, and an agentive noun last
        // (DeverbalVerbOf) — read as the object-for query on the possessor.
        if (words[0] == "list" && words.Length >= 3)
        {
            string poss = language.PossessiveMarker.TrimEnd();
            // The marker must be a true suffix with at least one character before it. A bare
            // marker token is never taken as a possessor.
            int markerIdx = Array.FindIndex(words, w => w.EndsWith(poss, StringComparison.Ordinal) && w.Length > poss.Length);
            // The possessive token must come after "list" and before the last token, because the
            // last token is the agentive noun.
            if (markerIdx > 0 && markerIdx < words.Length - 1)
            {
                string stem = words[markerIdx];
                string? actor = language.DeverbalVerbOf(words[^1]);
                if (actor is not null)
                {
                    int stemLen2 = stem.Length - poss.Length;
                    if (stemLen2 > 0)
                    {
                        return new ActionQuery.ObjectFor(stem[..stemLen2], actor);
                    }
                }
            }
        }

        // This branch is tried before the plain object-for shape. A prompt such as "what X did S
        // verb" with five or more tokens would otherwise be read with X as part of the subject.
        // Here words[1] becomes the type filter verb... in the record, the modifier is the type
        // filter and words[1] is rooted as the verb.
        if (words.Length >= 5 && language.IsInterrogativePron(words[0]) && !language.IsPolarYesNoAux(words[1]) && language.IsPolarYesNoAux(words[2]))
        {
            string verb = RootOf(words[1]);
            // The modifier is the tokens between the auxiliary and the final verb. For example,
            // "which buildings did the firm design" gives the modifier "the firm", the tail
            // "design" and the verb root of "buildings".
            string modifier = string.Join(' ', words, startIndex: 3, count: words.Length - 4);
            string tail = VerbLemma(words[^1]);
            if (modifier.Length > 0 && tail.Length > 0 && verb.Length > 0)
            {
                return new ActionQuery.ObjectForType(modifier, tail, verb);
            }
        }

        // "<pron> <aux> <subject …> <verb>": the object-for reading.
        if (words.Length >= 4 && language.IsInterrogativePron(words[0]) && language.IsPolarYesNoAux(words[1]))
        {
            string modifier = string.Join(' ', words, startIndex: 2, count: words.Length - 3);
            string tail = VerbLemma(words[^1]);
            if (modifier.Length > 0 && tail.Length > 0)
            {
                return new ActionQuery.ObjectFor(modifier, tail);
            }
        }

        if (language.IsPolarYesNoAux(words[0]) && words.Length >= 5)
        {
            // The scan starts at index 2 so that at least one subject token precedes the causal
            // verb. It stops before the last token so that "of" or "for" can follow it.
            for (int i = 2; i < words.Length - 1; i++)
            {
                if (language.IsCausalVerb(RootOf(words[i])))
                {
                    string next = words[i + 1];
                    if (next == "of" || next == "for")
                    {
                        bool article = words[i - 1] == "a" || words[i - 1] == "an" || words[i - 1] == "the";
                        // A leading article before the causal verb is excluded from the subject.
                        // For example, in "was smoking a cause of cancer", the subject is
                        // "smoking" and the object is "cancer".
                        int subjEnd = article ? i - 1 : i;
                        if (subjEnd <= 1)
                        {
                            break;
                        }

                        string subjSurf = string.Join(' ', words, 1, subjEnd - 1);
                        string objTailWords = string.Join(' ', words, i + 2, words.Length - i - 2);
                        if (subjSurf.Length == 0 || objTailWords.Length == 0)
                        {
                            break;
                        }

                        // Every causal verb is normalised to the literal "cause" for the query.
                        return new ActionQuery.Polar(subjSurf, "cause", objTailWords);
                    }
                }
            }
        }

        // "can" and "could" are accepted here even when the backend does not list them as yes/no
        // auxiliaries.
        if (language.IsPolarYesNoAux(words[0]) || words[0] == "can" || words[0] == "could")
        {
            bool singleVerbToken = true;
            if (vocab.TryGetId(words[2], out uint after2))
            {
                OpClass class3 = vocab.Class(after2);
                // When the third token is a known function word or adjective, the prompt is not
                // "aux subject verb …". The subject-for branch below may still take it, or the
                // parse fails.
                if (class3 is OpClass.Adjective or OpClass.Det or OpClass.Prep or OpClass.Conj or OpClass.Pron or OpClass.Poss)
                {
                    singleVerbToken = false;
                }
            }

            if (singleVerbToken)
            {
                if (words.Length >= 4)
                {
                    string subj = words[1];
                    string vb = VerbLemma(words[2]);
                    string obj = string.Join(' ', words, startIndex: 3, count: words.Length - 3);
                    if (subj.Length > 0 && vb.Length > 0)
                    {
                        return new ActionQuery.Polar(subj, vb, obj);
                    }
                }
                else
                {
                    string subj = words[1];
                    string vb = VerbLemma(words[2]);
                    if (subj.Length > 0 && vb.Length > 0)
                    {
                        return new ActionQuery.Polar(subj, vb, null);
                    }
                }
            }
        }

        if (language.IsInterrogativePron(words[0]) && words.Length >= 3)
        {
            // "pron aux …" prompts that reached this point failed the object-for shape above. They
            // are not reread as subject-for.
            if (language.IsPolarYesNoAux(words[1]))
            {
                return null;
            }

            string verb = VerbLemma(words[1]);
            string objKeyRaw = string.Join(' ', words, startIndex: 2, count: words.Length - 2);
            if (verb.Length > 0 && objKeyRaw.Length > 0)
            {
                return new ActionQuery.SubjectFor(verb, objKeyRaw);
            }
        }

        return null;
    }

    /// <summary>
    /// Run a parsed <see cref="ActionQuery"/> against the substrate — a pure function of
    /// (<paramref name="ctx"/>, <paramref name="query"/>): construct the candidate
    /// source-subject surfaces, push each through the read-only
    /// <see cref="GrammarReasoner"/>, drop competing senses, and render the first
    /// non-empty hit. Returns a citation-bearing prose answer or <see langword="null"/> when
    /// every candidate subject + verb is silent. <paramref name="tracer"/> (Why? only)
    /// records the causal inference behind a polar answer.
    /// </summary>
    public static string? TryActionQuery(Context ctx, ActionQuery query, Tracer? tracer = null)
    {

        switch (query)
        {
            case ActionQuery.Polar polar:
            {
                // Subject candidates are tried outer and object candidates inner, so the first
                // subject candidate with any hit wins. For each pair, the direct read is tried
                // before the multi-hop fallback.
                List<string> subjCandidates = ReasonerKeys.SubjectCandidateKeys(polar.Subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
                List<string> objCandidates = polar.Object is not null
                    ? ReasonerKeys.CandidateKeys(polar.Object, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle)
                    : new List<string> { string.Empty };
                string pastVerb = ctx.Language.PastTense(polar.Verb);

                // The direct read first; when it misses for a causal verb with a bound object,
                // look for a multi-hop causal chain from the subject candidate to the object.
                foreach (string subjCandKey in subjCandidates)
                {
                    foreach (string objCandKey in objCandidates)
                    {
                        // The multi-hop fallback needs a bound object, so the empty candidate
                        // never reaches it.
                        string? objProbe = objCandKey.Length == 0 ? null : objCandKey;
                        IReadOnlyList<GrammarTriples.Record> rawPolarHits = GrammarReasoner.QueryAction(
                            ctx.GrammarTriples, ctx.Vocab, ctx.Language, subjCandKey, polar.Verb, objProbe);
                        IReadOnlyList<GrammarTriples.Record> polarHits = ReasonerKeys.ExcludeCompetingSenses(
                            rawPolarHits.ToList(), polar.Subject, ctx.Compounds, ctx.Articles);
                        if (polarHits.Count > 0)
                        {
                            string polarCitation = LocationStage.ActionCitation(
                                ctx.AsLocationContext(), polarHits[0]);
                            // The reply echoes the user's object surface, not the stored record's
                            // object, while the citation quotes the first surviving record.
                            string polarObjPretty = polar.Object ?? string.Empty;

                            string polarAnswer = string.Format(
                                CultureInfo.InvariantCulture,
                                "{0}{1} {2} {3}<sup title=\"{4}\">[1]</sup>.",
                                ctx.Language.PolarAffirmLead,
                                WebUtility.HtmlEncode(polar.Subject),
                                WebUtility.HtmlEncode(pastVerb),
                                WebUtility.HtmlEncode(polarObjPretty),
                                ParagraphHelpers.HtmlAttrEscape(polarCitation));
                            if (tracer is not null && ctx.Language.IsCausalVerb(polar.Verb))
                            {
                                string causeSurf = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", polar.Subject, polar.Verb, polarObjPretty).Trim();
                                tracer.RecordInference(new InferenceRecord(
                                    Mode: ReasoningMode.CausalAssociation,
                                    Premises: new[] { string.Format(CultureInfo.InvariantCulture, "Did({0}, {1}, {2})", polar.Subject, polar.Verb, polarObjPretty) },
                                    PremiseCitations: new[] { polarCitation },
                                    Conclusion: causeSurf,
                                    RuleLabel: "Pearl L1 association — stored causal Did edge; no intervention (F2 #203)"));
                            }
                            return polarAnswer;
                        }

                        if (objProbe is not null && ctx.Language.IsCausalVerb(polar.Verb))
                        {
                            string? multiHopAnswer = TryPolarViaCausalHop(ctx, polar, subjCandKey, objCandKey, pastVerb, tracer);
                            if (multiHopAnswer is not null)
                            {
                                return multiHopAnswer;
                            }
                        }
                    }
                }

                return null;
            }
            case ActionQuery.ObjectFor objectFor:
            {
                List<GrammarTriples.Record> raw = CollectByCandidateSubjects(
                    ctx, objectFor.Subject, objectFor.Verb, objKey: null);
                if (raw.Count == 0)
                {
                    return null;
                }

                // The object list first; when no usable object survives its filters,
                // fall back to a clausal-complement answer.
                string fallbackVerbatim = FormatActionList(ctx, objectFor.Subject, objectFor.Verb, raw, subjKnown: true);
                if (!string.IsNullOrWhiteSpace(fallbackVerbatim))
                {
                    return fallbackVerbatim;
                }

                return FormatClausalAnswer(ctx, objectFor.Verb, raw);
            }
            case ActionQuery.ObjectForType objectForType:
            {
                List<GrammarTriples.Record> raw = CollectByCandidateSubjects(
                    ctx, objectForType.Subject, objectForType.Verb, objKey: null);
                string typeFilterLower = objectForType.TypeFilter.ToLowerInvariant();
                List<GrammarTriples.Record> filtered = new();
                foreach (GrammarTriples.Record rec in raw)
                {
                    if (rec.Obj is null)
                    {
                        continue;
                    }

                    string surface = ReasonerKeys.PrettyKey(rec.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
                    if (HeadMatches(surface, typeFilterLower))
                    {
                        filtered.Add(rec);
                    }
                }

                // When no object matches the type filter, the unfiltered list is used rather than
                // giving no answer.
                if (filtered.Count == 0)
                {
                    if (raw.Count == 0)
                    {
                        return null;
                    }

                    string fallbackNoType = FormatActionList(ctx, objectForType.Subject, objectForType.Verb, raw, subjKnown: true);
                    if (!string.IsNullOrWhiteSpace(fallbackNoType))
                    {
                        return fallbackNoType;
                    }
                    return null;
                }

                string verbatimFiltered = FormatActionList(ctx, objectForType.Subject, objectForType.Verb, filtered, subjKnown: true);
                if (!string.IsNullOrWhiteSpace(verbatimFiltered))
                {
                    return verbatimFiltered;
                }

                return null;
            }
            case ActionQuery.SubjectFor subjectFor:
            {
                List<string> objCandidates = ReasonerKeys.CandidateKeys(subjectFor.Object, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
                List<GrammarTriples.Record> hits = new();
                foreach (string objCand in objCandidates)
                {
                    hits.AddRange(GrammarReasoner.QueryAction(ctx.GrammarTriples, ctx.Vocab, ctx.Language, subjKey: null, subjectFor.Verb, objKey: objCand));
                }

                // Candidates from every object key are pooled before agent preference, so
                // duplicates across candidate keys are collapsed only later by the list formatter.
                hits = ReasonerKeys.PreferReferentialAgents(hits, ctx.Vocab, ctx.Language, ctx.Compounds);
                if (hits.Count == 0)
                {
                    return null;
                }

                string? answer = FormatActionList(ctx, subjectFor.Object, subjectFor.Verb, hits, subjKnown: false);
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    return answer;
                }
                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Multi-hop polar fallback. When <c>TryActionQuery</c>'s direct
    /// (subj, verb, obj) probe misses and the verb is causal, find the shortest causal chain
    /// from the subject key to the goal key (<see cref="FindShortestCausalChain"/>) and render
    /// it as a polar affirmation through the intermediates. <c>null</c> when no chain of at
    /// least two edges exists.
    /// </summary>
    private static string? TryPolarViaCausalHop(
        Context ctx, ActionQuery.Polar polar, string subjKey, string goalKey, string pastVerb, Tracer? tracer = null)
    {
        IReadOnlyList<GrammarTriples.Record>? chain = FindShortestCausalChain(ctx, subjKey, goalKey);
        if (chain is null || chain.Count < 2)
        {
            return null;
        }

        return RenderCausalChainProse(ctx, polar, chain, pastVerb, tracer);
    }

    /// <summary>
    /// Shortest causal Did-record chain from the <paramref name="causeKey"/> subject toward
    /// the <paramref name="effectKey"/> object, using only causal-verb edges (bounded BFS —
    /// intermediates are cause-effect hops). <c>null</c> when no path of ≥ 2 edges exists
    /// within the <see cref="MaxCausalChainEdges"/> bound (a single edge is the direct read's
    /// territory).
    /// </summary>
    public static IReadOnlyList<GrammarTriples.Record>? FindShortestCausalChain(
        Context ctx, string causeKey, string effectKey)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(causeKey);
        ArgumentNullException.ThrowIfNull(effectKey);
        if (causeKey.Length == 0 || effectKey.Length == 0)
        {
            return null;
        }

        // A cause equal to its own effect is never treated as a chain. Without this check the
        // cause would be seeded as visited and no path could ever close.
        if (string.Equals(causeKey, effectKey, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var bfs = ctx.Language;
        IReadOnlyList<string> causalVerbs = bfs.CausalVerbs;
        if (causalVerbs.Count == 0)
        {
            return null;
        }

        // Both maps ignore case so that keys differing only in case count as the same node. The
        // string comparisons against causeKey and effectKey use the same rule.
        Dictionary<string, (string parent, GrammarTriples.Record edge)> parent = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> depth = new(StringComparer.OrdinalIgnoreCase)
        {
            [causeKey] = 0,
        };
        Queue<string> bfsQueue = new();
        bfsQueue.Enqueue(causeKey);
        while (bfsQueue.Count > 0)
        {
            string frontier = bfsQueue.Dequeue();
            int d = depth[frontier];
            // Nodes at the maximum depth are dequeued but not expanded, so no chain can grow past
            // MaxCausalChainEdges edges. With the bound at 2, only cause → X → effect is reachable
            // as a multi-hop chain.
            if (d >= MaxCausalChainEdges)
            {
                continue;
            }

            foreach (string cv in causalVerbs)
            {
                IReadOnlyList<GrammarTriples.Record> hops = GrammarReasoner.QueryAction(ctx.GrammarTriples, ctx.Vocab, bfs, frontier, cv, objKey: null);
                foreach (GrammarTriples.Record hop in hops)
                {
                    if (hop.Obj is null)
                    {
                        continue;
                    }

                    string nextKey = hop.Obj.Key();
                    // The first visit to a key wins, and the depth map doubles as the visited set.
                    // Because this is breadth-first, that first visit is already at the shortest
                    // depth, and cycles back to the cause key are skipped because the cause is
                    // seeded at depth 0.
                    if (string.IsNullOrEmpty(nextKey) || depth.ContainsKey(nextKey))
                    {
                        continue;
                    }

                    parent[nextKey] = (frontier, hop);
                    depth[nextKey] = d + 1;
                    // The check runs when a node is discovered, not when it is dequeued, so the
                    // search stops at the earliest edge that reaches the effect. Key comparison is
                    // case-insensitive, matching the dictionaries.
                    if (string.Equals(nextKey, effectKey, StringComparison.OrdinalIgnoreCase))
                    {
                        List<GrammarTriples.Record> chain = new(d + 1);
                        string cur = nextKey;
                        // This walks parent links back to the cause and so builds the edges in
                        // effect-to-cause order. The Reverse that follows puts them in
                        // cause-to-effect order.
                        while (!string.Equals(cur, causeKey, StringComparison.OrdinalIgnoreCase))
                        {
                            (string parentKey, GrammarTriples.Record rec) = parent[cur];
                            chain.Add(rec);
                            cur = parentKey;
                        }

                        chain.Reverse();
                        // The shortest chain found here has d + 1 edges. A one-edge chain means
                        // the effect was a direct object of the cause, which is the direct read's
                        // job, so it yields null rather than a chain.
                        return chain.Count >= 2 ? chain : null;
                    }

                    bfsQueue.Enqueue(nextKey);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Bind a multi-hop causal chain into the LAW-26 working memory: a <c>start</c> entity
    /// (the query subject), per-hop <c>hop.N.rel</c> relations and <c>hop.N.fact</c> facts
    /// (each fact carries its one-sentence <c>Did(subj, verb, obj)</c> gloss), intermediate
    /// <c>hop.N.mid</c> entities for every hop but the last, and a <c>goal</c> entity (the
    /// query object). Any earlier bindings are cleared first.
    /// </summary>
    public static void BindCausalChain(
        WorkingMemoryScratch scratch, Context ctx, string causeSurface, string effectSurface,
        IReadOnlyList<GrammarTriples.Record> chain)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(causeSurface);
        ArgumentNullException.ThrowIfNull(effectSurface);
        ArgumentNullException.ThrowIfNull(chain);

        // Clearing first means the scratch holds exactly one chain. Bindings from an earlier query
        // cannot mix with this one.
        scratch.Clear();
        scratch.Bind("start", causeSurface, ScratchBindingKind.Entity, 0, "seed");
        for (int i = 0; i < chain.Count; i++)
        {
            int hop = i + 1;
            GrammarTriples.Record rec = chain[i];
            string subjPretty = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string objPretty = rec.Obj is null
                ? string.Empty
                : ReasonerKeys.PrettyKey(rec.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string relVerb = rec.Verb.Length > 0 ? rec.Verb : "cause";
            string fact = string.Format(CultureInfo.InvariantCulture, "Did({0}, {1}, {2})", subjPretty, relVerb, objPretty);
            scratch.Bind($"hop.{hop}.rel", relVerb, ScratchBindingKind.Relation, hop, fact);
            scratch.Bind($"hop.{hop}.fact", fact, ScratchBindingKind.Fact, hop, fact);
            if (i < chain.Count - 1 && objPretty.Length > 0)
            {
                scratch.Bind($"hop.{hop}.mid", objPretty, ScratchBindingKind.Entity, hop, fact);
            }
        }

        // The goal is bound at the chain length so that its hop index follows the last hop.N
        // binding. For a 2-edge chain that index is 2.
        scratch.Bind("goal", effectSurface, ScratchBindingKind.Entity, chain.Count, "goal");
    }

    /// <summary>
    /// Render a multi-hop causal chain polar reply. The chain is bound into the
    /// context's working memory (or a temporary one that is cleared afterwards); the reply
    /// names the intermediates in a <c>(via …)</c> clause and carries one citation per hop,
    /// and the tracer receives each hop's <c>Did(...)</c> gloss as a premise.
    /// </summary>
    private static string RenderCausalChainProse(
        Context ctx, ActionQuery.Polar polar, IReadOnlyList<GrammarTriples.Record> chain,
        string pastVerb, Tracer? tracer)
    {
        string goalPretty = polar.Object ?? string.Empty;
        // A caller-supplied scratch keeps the chain bindings after the reply. A temporary scratch
        // is cleared before returning, so nothing from it outlives the call.
        WorkingMemoryScratch scratch = ctx.Scratch ?? new WorkingMemoryScratch(7);
        bool ownsScratch = ctx.Scratch is null;
        BindCausalChain(scratch, ctx, polar.Subject, goalPretty, chain);

        // The capacity chain.Count - 1 relies on chains having at least one edge.
        // TryPolarViaCausalHop only calls this with two or more edges.
        List<string> mids = new(chain.Count - 1);
        List<string> facts = new(chain.Count);
        List<string> evidence = new(chain.Count);
        StringBuilder citationChain = new();
        LocationStage.Context locCtx = ctx.AsLocationContext();

        for (int i = 0; i < chain.Count; i++)
        {
            GrammarTriples.Record rec = chain[i];
            string subjPretty = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string objPretty = rec.Obj is null
                ? string.Empty
                : ReasonerKeys.PrettyKey(rec.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);

            // The last hop's object is the goal itself, so it is left out of the "(via …)" list.
            // The same rule decides which hop.N.mid entities BindCausalChain binds.
            bool isMid = i < chain.Count - 1 && objPretty.Length > 0;
            if (isMid)
            {
                mids.Add(objPretty);
            }

            string hopQuote = LocationStage.ActionCitation(locCtx, rec);
            // An empty stored verb falls back to the query verb for the gloss. BindCausalChain
            // uses "cause" instead, so the two glosses can differ for such records.
            string relVerb = rec.Verb.Length > 0 ? rec.Verb : polar.Verb;
            facts.Add(string.Format(CultureInfo.InvariantCulture, "Did({0}, {1}, {2})",
                subjPretty, relVerb, objPretty));
            evidence.Add(hopQuote);
            citationChain.Append(string.Format(
                CultureInfo.InvariantCulture,
                "<sup title=\"{0}\">[{1}]</sup>",
                ParagraphHelpers.HtmlAttrEscape(hopQuote),
                i + 1));
        }

        string viaClause = mids.Count == 0
            ? string.Empty
            : " (via " + string.Join(", ", mids.ConvertAll(m => WebUtility.HtmlEncode(m))) + ")";
        string cause = string.Format(
            CultureInfo.InvariantCulture, "{0} {1} {2}", polar.Subject, polar.Verb, goalPretty).Trim();
        if (tracer is not null)
        {
            tracer.RecordInference(new InferenceRecord(
                Mode: ReasoningMode.CausalAssociation,
                Premises: facts,
                PremiseCitations: evidence,
                Conclusion: cause,
                RuleLabel: "Pearl L1 multi-hop association — transitive causal Did chain (depth ≤ " + MaxCausalChainEdges + "); each stored hop is a premise; no intervention (F2 #206)"));
        }

        if (ownsScratch)
        {
            scratch.Clear();
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}{1} {2} {3}{4}{5}.",
            ctx.Language.PolarAffirmLead, WebUtility.HtmlEncode(polar.Subject), WebUtility.HtmlEncode(pastVerb),
            WebUtility.HtmlEncode(goalPretty), viaClause, citationChain);
    }

    private static string? FormatClausalAnswer(Context ctx, string verb, IReadOnlyList<GrammarTriples.Record> hits)
    {
        if (!ctx.Language.IsClauseTakingVerb(verb))
        {
            return null;
        }

        foreach (GrammarTriples.Record rec in hits)
        {
            if (rec.Obj is null && rec.ModifiersJoined.Length != 0)
            {
                // Only the first pipe-separated modifier is used as the clause. It must have at
                // least four words to count as a clausal complement rather than a short phrase.
                string[] mods = rec.ModifiersJoined.Split('|', StringSplitOptions.None);
                string clause = mods[0].Trim();
                if (clause.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 4)
                {
                    string subjPretty = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
                    string citation = LocationStage.ActionCitation(ctx.AsLocationContext(), rec);
                    // The agent arrives as an entity KEY on the store path — render its
                    // display name, never the bare key.
                    string agent = Brabevex.Engine.Compose.Bank.BankRender.DisplayPhrase(subjPretty, ctx.Vocab);
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} {1} {2}<sup title=\"{3}\">[1]</sup>.",
                        WebUtility.HtmlEncode(agent), WebUtility.HtmlEncode(ctx.Language.PastTense(verb)),
                        WebUtility.HtmlEncode(clause),
                        ParagraphHelpers.HtmlAttrEscape(citation));
                }
            }
        }

        return null;
    }

    private static List<GrammarTriples.Record> CollectByCandidateSubjects(
        Context ctx, string subject, string verb, string? objKey)
    {
        List<string> candidates = ReasonerKeys.SubjectCandidateKeys(subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        List<GrammarTriples.Record> all = new();
        foreach (string subjKey in candidates)
        {
            all.AddRange(GrammarReasoner.QueryAction(ctx.GrammarTriples, ctx.Vocab, ctx.Language, subjKey, verb, objKey));
        }

        // Drop records that belong to a competing sense of the subject.
        return ReasonerKeys.ExcludeCompetingSenses(all, subject, ctx.Compounds, ctx.Articles);
    }

    /// <summary>
    /// The substring test comes first, so a filter that appears anywhere in the surface, even
    /// inside a longer word, matches without the prefix walk.
    /// </summary>
    private static bool HeadMatches(string objSurface, string filterLower)
    {
        // Match the filter as a substring of the full surface, OR any token of at least
        // four characters that shares an ≥4-char prefix with the filter
        // (so "skyscraper" matches "skyscrapers" via the shared "skyscr" prefix).
        string low = objSurface.ToLowerInvariant();
        if (low.Contains(filterLower, StringComparison.Ordinal))
        {
            return true;
        }

        // Token-stream walk — separator is any non-letter, non-digit. Compare prefixes,
        // not equality, so plural vs singular vs stem variants pass.
        Span<char> tok = stackalloc char[64];
        int tokLen = 0;
        // The loop runs one step past the end so that the final token gets flushed through the
        // non-word branch.
        for (int i = 0; i <= low.Length; i++)
        {
            bool isWord = i < low.Length && char.IsLetterOrDigit(low[i]);
            if (isWord)
            {
                // Characters past 64 are still counted but not stored. Prefix comparison therefore
                // sees at most the first 64 characters of a very long token.
                if (tokLen < tok.Length)
                {
                    tok[tokLen] = low[i];
                }

                tokLen++;
            }
            else if (tokLen > 0)
            {
                if (tokLen >= 4)
                {
                    ReadOnlySpan<char> tokSpan = tok[..Math.Min(tokLen, tok.Length)];
                    int sharedPrefix = 0;
                    int maxPrefix = Math.Min(tokSpan.Length, filterLower.Length);
                    for (int k = 0; k < maxPrefix; k++)
                    {
                        if (tokSpan[k] != filterLower[k])
                        {
                            break;
                        }

                        sharedPrefix++;
                    }

                    // Four shared leading characters count as a match. For example, "skyscrapers"
                    // against the filter "skyscraper" shares 10 characters, while "ski" tokens are
                    // never tested because tokens under four characters are skipped.
                    if (sharedPrefix >= 4)
                    {
                        return true;
                    }
                }

                tokLen = 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Convert a list of triples into a comma-joined citation-bearing object list.
    /// When <paramref name="subjKnown"/> is true, join the object surfaces to form
    /// <c>"{pivot} {verb} {obj1}[1], {obj2}[2]."</c>; when false, join
    /// the source-subject surfaces because the pivot slot is the object and the
    /// unknown is the stored source-subject, e.g. <c>"{pivot} was {verb} by {subj1}[1],
    /// {subj2}[2]."</c>.
    /// </summary>
    public static string FormatActionList(
        Context ctx, string pivot, string verb,
        IReadOnlyList<GrammarTriples.Record> records, bool subjKnown)
    {
        bool LooksLikeClausalFragment(string label)
        {
            // A label of three or more tokens with a yes/no auxiliary after its first
            // token is a clause fragment, not an object phrase.
            string[] toks = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length < 3)
            {
                return false;
            }

            for (int k = 1; k < toks.Length; k++)
            {
                string w = toks[k].ToLowerInvariant();

                if (ctx.Language.IsPolarYesNoAux(w))
                {
                    return true;
                }
            }

            return false;
        }

        // Records without a known article pass; otherwise the source must be reliable.
        bool RecordAboveReliability(GrammarTriples.Record r)
        {
            // Article id 0 and unknown articles pass. Only records with a resolvable source are
            // held to the reliability floor of 80.
            if (r.ArticleId == 0)
            {
                return true;
            }
            Article? art = ctx.Articles.Get(r.ArticleId);
            if (art is null)
            {
                return true;
            }
            int rel = SourceKindInfer.FromUrl(art.Source).Reliability();
            return rel >= 80;
        }

        // In articles of 30 or more sentences, records past 85% of the sentence count
        // are treated as trailing boilerplate and dropped.
        bool RecordInArticleBody(GrammarTriples.Record r)
        {
            if (r.ArticleId == 0)
            {
                return true;
            }
            Article? art = ctx.Articles.Get(r.ArticleId);
            if (art is null)
            {
                return true;
            }
            int sentCount = art.SentenceCount;
            // Short articles are kept whole. The boilerplate cut applies only from 30 sentences
            // up.
            if (sentCount < 30)
            {
                return true;
            }

            // Truncation toward zero sets the cut. For example, 40 sentences give 34, so records
            // at sentence indices 34 through 39 are dropped, and 30 sentences give 25.
            uint afterBodyCut = (uint)(sentCount * 0.85);
            return r.SentenceIdx < afterBodyCut;
        }

        // Pass 0: collect the in-shape records with their pretty-keyed phrase.
        SortedDictionary<string, GrammarTriples.Record> uniqObjs = new(StringComparer.Ordinal);
        foreach (GrammarTriples.Record r in records)
        {
            string objPretty;
            if (subjKnown)
            {
                if (r.Obj is null)
                {
                    continue;
                }

                objPretty = ReasonerKeys.PrettyKey(r.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            }
            else
            {
                objPretty = ReasonerKeys.PrettyKey(r.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            }

            if (objPretty.Length == 0)
            {
                continue;
            }

            // Single-word pronouns such as "he" or "it" are never listed as answers. Multi-word
            // phrases skip this test.
            if (!objPretty.Contains(' ') && ctx.Language.Classify(objPretty.ToLowerInvariant()) == OpClass.Pron)
            {
                continue;
            }

            // The object-shape, reliability and body-offset filters apply only when the subject is
            // known. Agent lists in the subject-for case are filtered only for emptiness and
            // pronouns.
            if (subjKnown && !RecordQuality.SurfaceIsUsableActionObject(objPretty, ctx.Language))
            {
                continue;
            }

            // filter prose-bearing records by shape, source reliability and in-body offset.
            if (subjKnown && LooksLikeClausalFragment(objPretty))
            {
                continue;
            }

            if (subjKnown && !RecordAboveReliability(r))
            {
                continue;
            }

            if (subjKnown && !RecordInArticleBody(r))
            {
                continue;
            }

            string lower = objPretty.ToLowerInvariant();
            if (!uniqObjs.ContainsKey(lower))
            {
                uniqObjs[lower] = r;
            }
        }

        if (uniqObjs.Count == 0)
        {
            return string.Empty;
        }

        // Pass 1: render at most eight entries, each with its citation.
        List<string> phrases = new();
        int emitted = 0;
        foreach (KeyValuePair<string, GrammarTriples.Record> kv in uniqObjs)
        {
            // The output is capped at eight phrases, and citation numbers run 1 to 8 in the same
            // order.
            if (emitted >= 8)
            {
                break;
            }

            GrammarTriples.Record rec = kv.Value;
            string displayed;
            if (subjKnown)
            {
                // The phrase is recomputed from the record so that the display keeps its original
                // casing. The lowercased map key is only the fallback.
                displayed = rec.Obj is null ? kv.Key : ReasonerKeys.PrettyKey(rec.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            }
            else
            {
                displayed = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            }

            string quote = LocationStage.ActionCitation(ctx.AsLocationContext(), rec);

            // The phrase may reference a symbol id — DisplayPhrase resolves it to its
            // surface phrase.
            phrases.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{0}<sup title=\"{1}\">[{2}]</sup>",
                WebUtility.HtmlEncode(Brabevex.Engine.Compose.Bank.BankRender.DisplayPhrase(displayed, ctx.Vocab)),
                ParagraphHelpers.HtmlAttrEscape(quote),
                emitted + 1));
            emitted++;
        }

        string joined = LocationStage.JoinEnglishList(phrases);
        string pastVerb = WebUtility.HtmlEncode(ctx.Language.PastTense(verb));
        string pivotDisplay = WebUtility.HtmlEncode(Brabevex.Engine.Compose.Bank.BankRender.DisplayPhrase(pivot, ctx.Vocab));
        return subjKnown
            ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}.", pivotDisplay, pastVerb, joined)
            : string.Format(CultureInfo.InvariantCulture, "{0} was {1} by {2}.", pivotDisplay, pastVerb, joined);
    }

    /// <summary>
    /// The Vocab/Articles/Entities/Compounds bundle the action formatter threads through
    /// to resolve hit indices into surface words and to consult the language backend.
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        WorkingMemoryScratch? Scratch = null)
    {
        /// <summary>The <see cref="LocationStage.Context"/> view (same bundle, minus the bind-scratch).</summary>
        internal LocationStage.Context AsLocationContext() =>
            new(this.Vocab, this.Compounds, this.Entities, this.Articles, GrammarTriples, NgramOracle, this.Language);

        /// <summary>The <see cref="CausalReasoner.Context"/> view (same bundle, minus scratch).</summary>
        internal CausalReasoner.Context AsCausalContext() =>
            new(GrammarTriples, this.Vocab, this.Compounds, this.Entities, this.Articles, NgramOracle, this.Language);
    }
}
