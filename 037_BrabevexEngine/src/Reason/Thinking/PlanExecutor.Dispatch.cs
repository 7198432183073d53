using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

// Per-step composer paths: relational attribute, comparator, general noun paths, causal/counterfactual chain, pass-through.
public static partial class PlanExecutor
{
    /// <summary>
    /// Relational-attribute dispatch for "What Xs &lt;subj&gt; and &lt;other&gt;?" shapes.
    /// Both subject orderings are tried; each composes a causal passage about one
    /// subject that must mention the other. Up to three distinct sentences are
    /// combined, with their lines and sources.
    /// </summary>
    private static SubjectParagraph DispatchRelationalAttribute(
        Context ctx, SubQuestion subq, Tracer tracer)
    {
        var attrToks = subq.Qualifier;
        var ordered = new[] {
            (subj: subq.Subjects[0], @object: subq.Subjects[1]),
            (subj: subq.Subjects[1], @object: subq.Subjects[0])
        };
        var combined = new SubjectParagraph();
        foreach (var (subj, @object) in ordered)
        {
            var objectToks  = @object.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each ordering composes a passage about one subject that must contain the other
            // subject's tokens, at most 2 topics, with the floor reliability.
            var section = CausalPassageComposer.ComposeCausalPassagesWithMinReliability(
                    ctx.AsCausalContext(), subj, objectToks, attrToks,
                    2, minSourceReliability: ReliabilityFloor,
                    groundingTokens: objectToks, strictRequiredTokens: true);
            if (section.Sentences.Count == 0) continue;
            tracer.Record(TraceKind.PlanStep,
                $"relational-attribute hit: subject=\"{subj}\" " +
                $"other=\"{@object}\" → {section.Sentences.Count} sentences");
            ReplaceLeadingAnaphor(ctx, section, subj);
            // No more than three sentences are kept in total. A sentence that contains, or is
            // contained in, an already kept one is dropped.
            for (var i = 0; i < section.Sentences.Count && combined.Sentences.Count < 3; i++)
            {
                if (!ContainsOrContained(combined.Sentences, section.Sentences[i]))
                {
                    combined.Sentences.Add(section.Sentences[i]);
                    if (i < section.Lines.Count)
                        combined.Lines.Add(section.Lines[i]);
                }
            }
            foreach (var src in section.Sources)
                if (!combined.Sources.Contains(src))
                    combined.Sources.Add(src);
        }
        combined.Emitted = combined.Sentences.Count;
        return combined;
    }

    /// <summary>
    /// Returns true when <paramref name="candidate"/> is already represented in
    /// <paramref name="kept"/> by either direction of case-insensitive substring containment.
    /// </summary>
    private static bool ContainsOrContained(IReadOnlyList<string> kept, string candidate)
    {
        foreach (var k in kept)
        {
            if (k.Contains(candidate, StringComparison.OrdinalIgnoreCase)) return true;
            if (candidate.Contains(k, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static void ReplaceLeadingAnaphor(
        Context ctx,
        SubjectParagraph para,
        string subject)
    {
        var display = Compose.Bank.BankRender.DisplayPhrase(subject, ctx.Vocab, null);
        for (var i = 0; i < para.Sentences.Count; i++)
        {
            var sent  = para.Sentences[i];
            var space = sent.IndexOf(' ');
            // Sentences with no space, or with a leading space, are left alone. Only a leading
            // third-person pronoun is replaced with the subject's display phrase.
            if (space <= 0) continue;
            var lead = sent[..space].ToLowerInvariant();
            if (!ctx.Language.IsAnaphoricThirdPersonPron(lead)) continue;
            var updated = display + sent[space..];
            para.Sentences[i] = updated;
            if (i < para.Lines.Count)
                para.Lines[i].Sentence = updated;
        }
    }

    /// <summary>
    /// Comparator dispatch. <c>CompareSubjects</c> returns a comparison result
    /// rendered by ComparisonRenderer. When it is empty or fails to name both
    /// subjects, fall back to the compose runner's multi-topic paragraph.
    /// </summary>
    private static SubjectParagraph DispatchComparator(
        Context ctx,
        SubQuestion subq,
        ComposerKnobs knobs,
        int perSubqLimit,
        Tracer tracer)
    {
        tracer.StageEnter("4-compare", string.Join(" vs ", subq.Subjects), "Comparing…");
        SubstrateGate.EnsureSubstrateForComparator(
            ctx.AsGateContext(), subq.Subjects, subq.Prompt, tracer);
        var comparisonIntent = ThinkingHelpers.ComparisonIntentForPrompt(ctx.Language, subq.Prompt);
        tracer.Record(TraceKind.QaBankMatch, $"intent={comparisonIntent}",
            stage: "4-compare", userMessage: null);
        var subjectProjectionContext = ctx.AsSubjectGatherContext();
        var cmp = Comparator.CompareSubjects(subjectProjectionContext, ctx.Language, subq.Subjects,
            subq.Qualifier, comparisonIntent);
        var comparatorBody = cmp is not null && cmp.ClaimCount > 0
            ? ComparisonRenderer.Render(subjectProjectionContext, ctx.Language, cmp)
            : string.Empty;
        // The comparison is kept only when it names both subjects. A one-sided comparison falls
        // back to describing each subject.
        if (comparatorBody.Trim().Length > 0
            && ComparisonNamesBothSubjects(comparatorBody, subq.Subjects))
        {
            tracer.StageHit("4-compare",
                $"{comparatorBody.Length} chars", "Writing the comparison…");
            // Append each subject's own describing sentences to the comparison
            // so the reader gets material on both subjects, not only the contrast.
            var combined = comparatorBody;
            foreach (var subj in subq.Subjects)
            {
                var describe = CausalPassageComposer.ComposeCausalPassagesWithMinReliability(
                    ctx.AsCausalContext(), subj,
                    Array.Empty<string>(), Array.Empty<string>(),
                    4, minSourceReliability: ReliabilityFloor);
                foreach (var s in describe.Sentences)
                {
                    // A describing sentence already present anywhere in the comparison text,
                    // ignoring case, is not appended again.
                    if (!combined.Contains(s, StringComparison.OrdinalIgnoreCase))
                        combined = combined + " " + s;
                }
            }
            return ThinkingHelpers.WrapProse(combined);
        }
        tracer.StageMiss("4-compare",
            comparatorBody.Trim().Length == 0
                ? "comparator empty → dual describe"
                : "comparator one-sided → dual describe", null);
        return ctx.ComposeRunner.RepairMultiTopicParagraph(
            subq.Subjects, perSubqLimit, knobs, tracer);
    }

    private static bool ComparisonNamesBothSubjects(string prose, IReadOnlyList<string> subjects)
    {
        if (subjects.Count < 2)
            return true;

        // The comparison must name both subjects (or their head word) so the
        // reader can tell what is being compared.
        var lower = prose.ToLowerInvariant();
        foreach (var subject in subjects)
        {
            if (string.IsNullOrWhiteSpace(subject))
                continue;
            var normalized = subject.Trim().ToLowerInvariant();
            if (!lower.Contains(normalized, StringComparison.Ordinal))
            {
                var lastSpace = normalized.LastIndexOf(' ');
                var head = lastSpace < 0 ? normalized : normalized[(lastSpace + 1)..];
                // The head word is the last word, and it counts only with at least 3 letters, so
                // short heads cannot match by chance.
                if (head.Length < 3 || !lower.Contains(head, StringComparison.Ordinal))
                    return false;
            }
        }

        return true;
    }

    private static SubjectParagraph DispatchSingleSubject(
        Context ctx,
        Session session,
        SubQuestion subq,
        ComposerKnobs knobs,
        int perSubqLimit,
        Tracer tracer)
    {
        var primarySubject = subq.Subjects[0];
        var askedCausal    = IsCausalOrCounterfactual(subq);
        if (!askedCausal)
            return ctx.ComposeRunner.RepairSubjectParagraph(
                primarySubject, perSubqLimit, knobs, tracer);

        var values = new List<string>();
        var roles  = new List<string>();
        foreach (var token in subq.Qualifier)
        {
            if (token.StartsWith(CausalRolePrefix, StringComparison.Ordinal))
                roles.Add(token[CausalRolePrefix.Length..]);
            else
                values.Add(token);
        }
        var isCounterfactual = subq.Rationale.StartsWith("counterfactual", StringComparison.Ordinal);
        // Causal passages that are not counterfactual take any reliability, while counterfactual
        // ones keep to the floor.
        var bankMinReliability = isCounterfactual ? ReliabilityFloor : (byte)0;
        // At least 8 topics are requested, even when the per-step limit is lower.
        var chainTopics = Math.Max(perSubqLimit, 8);
        var chainCtx = ctx.AsCausalChainContext();

        // Structured answer from the causal graph first: the counterfactual
        // composer for "what if" questions, the causal chain otherwise.
        var structured = isCounterfactual
            ? CounterfactualComposer.Compose(chainCtx, primarySubject, limit: chainTopics, tracer: tracer)
            : CausalChainComposer.Compose(chainCtx, primarySubject, limit: chainTopics);
        if (structured.Sentences.Count > 0)
        {
            tracer.Record(TraceKind.EvalPartition,
                $"{(isCounterfactual ? "counterfactual" : "causal chain")}: " +
                $"{structured.Sentences.Count} structured sentence(s) " +
                $"for \"{primarySubject}\"");
            return structured;
        }

        var passage = CausalPassageComposer.ComposeCausalPassagesWithMinReliability(
            ctx.AsCausalContext(), primarySubject, values, roles,
            chainTopics, bankMinReliability);
        if (passage.Sentences.Count > 0)
            return passage;

        // Abduction inverts effect→cause edges so a subject that only holds effect
        // edges can still be answered with a cause hypothesis.
        if (!isCounterfactual)
        {
            var abduction = AbductionComposer.Compose(
                chainCtx, primarySubject, limit: chainTopics);
            if (abduction.Sentences.Count > 0)
            {
                tracer.Record(TraceKind.EvalPartition,
                    $"abduction: inferred cause hypothesis for \"{primarySubject}\"");
                return abduction;
            }
        }

        // For an event root, narrate its Did edges.
        if (!isCounterfactual)
        {
            var narrative = EventNarrativeComposer.Compose(
                chainCtx, primarySubject, limit: chainTopics);
            if (narrative.Sentences.Count > 0)
            {
                tracer.Record(TraceKind.EvalPartition,
                    $"event narrative: {narrative.Sentences.Count} Did " +
                    $"sentence(s) for \"{primarySubject}\"");
                return narrative;
            }
        }

        // A capability gap is recorded only for counterfactuals about subjects that do have causal
        // edges. Subjects with none fall through to the plain describe.
        if (isCounterfactual && SubjectHasCausalEdges(chainCtx, primarySubject))
        {
            // A known causal subject the simulator declined: research its causes and
            // effects once and re-run the counterfactual pass; otherwise record the
            // capability gap and name the limit.
            if (ctx.AutoResearcher is { } counterfactualResearcher &&
                counterfactualResearcher.Research(
                    primarySubject, $"what does {primarySubject} cause and lead to",
                    tracer) > 0)
            {
                ctx.Maintenance?.RebuildEntityStore();
                ctx.Maintenance?.RebuildNgramOracle();

                var regenerated = CounterfactualComposer.Compose(
                    chainCtx, primarySubject, limit: chainTopics, tracer: tracer);
                if (regenerated.Sentences.Count > 0)
                {
                    tracer.Record(TraceKind.EvalPartition,
                        $"counterfactual answered after targeted research for \"{primarySubject}\"");
                    return regenerated;
                }
            }
            ctx.CapabilityGaps?.Record(
                kind: "counterfactual",
                subject: primarySubject,
                detail: "known causal subject but no counterfactual simulation even after targeted research",
                provenance: SubjectProvenance(ctx, primarySubject));
            tracer.Record(TraceKind.EvalPartition,
                $"capability gap recorded: counterfactual for \"{primarySubject}\"");

            session.CapabilityGapRecordedThisTurn = true;
            var cfGapTemplate = ctx.Language.CounterfactualGapTemplate;
            if (cfGapTemplate.Length > 0)
            {
                var stated = string.Format(
                    CultureInfo.InvariantCulture, cfGapTemplate, primarySubject);
                stated = ConsciousVoice.AppendGapAcknowledgment(
                    ctx.Language, stated, gapRecorded: true);
                // The gap has been acknowledged in the answer itself, so the flag set just above
                // is cleared again.
                session.CapabilityGapRecordedThisTurn = false; // counterfactual acknowledged
                return new SubjectParagraph
                {
                    Subj      = primarySubject,
                    Sentences = { stated },
                };
            }
        }
        else if (!isCounterfactual)
        {
            // Non-counterfactual causal capability gap, recorded under its own kind
            // when the subject is known at all.
            CapabilityGapDetector.RecordIfKnown(
                ctx.CapabilityGaps, chainCtx,
                kind: "causal", subject: primarySubject,
                detail: "subject known but no causal explanation could be derived, quoted, or abduced",
                tracer: tracer,
                toolSpecs: ctx.ToolSpecs,
                code: ctx.Code,
                bridge: ctx.Bridge,
                session: session);
        }

        return ctx.ComposeRunner.RepairSubjectParagraph(
            primarySubject, perSubqLimit, knobs, tracer);
    }


    /// <summary>
    /// True when every sentence of the paragraph is an "other-sense-note" line —
    /// an aside naming a secondary meaning of the subject, with no answer content.
    /// </summary>
    private static bool IsNoteOnly(SubjectParagraph para) =>
        para.Sentences.Count > 0 && para.Lines.Count == para.Sentences.Count &&
        para.Lines.All(l => string.Equals(l.Shape, "other-sense-note", StringComparison.Ordinal));

    /// <summary>True when the substrate holds either outgoing causal edges from <paramref name="subject"/> or incoming edges to it.</summary>
    private static bool SubjectHasCausalEdges(CausalReasoner.Context ctx, string subject) =>
        CausalReasoner.DirectCauses(ctx, subject).Count > 0 ||
        CausalReasoner.DirectEffects(ctx, subject).Count > 0;


    private static SourceClass SubjectProvenance(
        Context ctx,
        string subject)
    {
        var articleIds = ArticleResolver.ArticleIdsForSubject(subject, ctx.AsArticleResolverContext());
        var sawArticle = false;
        var allPublic = true;
        var anyPrivate = false;
        foreach (var id in articleIds)
        {
            var article = ctx.Articles.Get(id);
            if (article is null) continue;
            sawArticle = true;
            if (article.Origin.Class == SourceClass.Private) anyPrivate = true;
            if (article.Origin.Class != SourceClass.Public) allPublic = false;
        }
        // A subject is Public only when it has at least one article and all of them are public.
        // Private wins over Unknown as soon as any private article appears.
        if (sawArticle && allPublic) return SourceClass.Public;
        return anyPrivate ? SourceClass.Private : SourceClass.Unknown;
    }

    private static SubjectParagraph DispatchPassThrough(
        Context ctx,
        SubQuestion subq,
        ComposerKnobs knobs,
        int perSubqLimit,
        Tracer tracer)
    {
        var lang = ctx.Language;
        // Pass-through arm — bare noun phrase as a sub-question. Parse it as a
        // question first; a bare phrase without a verb becomes an "is a" shape.
        // Either way, the subject is routed through CausalPassageComposer.
        var qParsed = lang.ParseQuestion(subq.Prompt);
        if (qParsed is null)
        {
            var trimmed = lang.TrimSentenceTerminators(subq.Prompt.Trim()).Trim();
            if (trimmed.Length == 0) return new SubjectParagraph();
            var hasPredicate = false;
            foreach (var word in lang.SplitWords(trimmed))
            {
                var lowerWord = word.ToLowerInvariant();
                if (ctx.Vocab.TryGetId(lowerWord, out var w) &&
                    ctx.Vocab.Class(w) is OpClass.Verb or OpClass.Aux)
                {
                    hasPredicate = true;
                    break;
                }
            }
            // A bare phrase that contains a verb or auxiliary cannot be treated as an "is a"
            // question, so the step is given up.
            if (hasPredicate) return new SubjectParagraph();
            var (subjPart, comma) = lang.SplitCommaAppositive(trimmed);
            qParsed = new QuestionShape(subjPart, "is", "a", comma);
        }

        var subjectSurface = StripTrailingTail(lang, qParsed.SubjectSurface);
        subjectSurface = StripLeadingDeterminers(ctx.Vocab, subjectSurface);
        if (subjectSurface.Length == 0) subjectSurface = qParsed.SubjectSurface;
        // A comma inside the subject becomes a sense cue only when the parse supplied none.
        if (qParsed.SenseCue.Length == 0 && subjectSurface.Contains(','))
        {
            var (head, tail) = lang.SplitCommaAppositive(subjectSurface);
            if (tail.Length > 0)
            {
                subjectSurface = head;
                qParsed = qParsed with { SubjectSurface = head, SenseCue = tail };
            }
        }
        // No article for the whole head: fall back to the longest leading run of
        // words that names a compound or an article (a lone function word or
        // pronoun never counts).
        if (!HasDedicatedArticle(ctx, subjectSurface))
        {
            var toks = subjectSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // cut starts at length - 1 because the full surface has already failed. A single
            // function word or pronoun is never accepted as the subject.
            for (var cut = toks.Length - 1; cut >= 1; cut--)
            {
                var candidate = string.Join(' ', toks[..cut]);
                var lower = candidate.ToLowerInvariant();
                if (cut == 1 &&
                    (lang.IsFunctionWord(lower) || lang.Classify(lower) == OpClass.Pron))
                    continue;
                if (ctx.Compounds.TryLookup(lower).HasValue || HasDedicatedArticle(ctx, candidate))
                {
                    subjectSurface = candidate;
                    break;
                }
            }
        }
        var predicateTokens = PredicateContentTokens(ctx, lang, subq.Prompt, subjectSurface);
        var passageCtx = ctx.AsCausalContext();
        var passageTopics = Math.Max(perSubqLimit, 8);
        var passage = CausalPassageComposer.ComposeCausalPassagesWithMinReliability(
            passageCtx,
            subjectSurface, predicateTokens, Array.Empty<string>(),
            passageTopics, ReliabilityFloor);
        // The describe repair runs only for subjects with an article, so unknown phrases stay
        // empty instead of receiving filler.
        if (passage.Sentences.Count > 0) return passage;
        if (!HasDedicatedArticle(ctx, subjectSurface))
            return new SubjectParagraph();
        return ctx.ComposeRunner.RepairSubjectParagraph(
            subjectSurface, perSubqLimit, knobs, tracer);
    }

    // ―――― helper text/token utilities ――――

    private static string StripTrailingTail(ILanguage lang, string s)
    {
        var toks = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var n = toks.Length;
        // Trailing auxiliaries, prepositions and listed filler words are stripped while more than
        // one word remains. One more trailing "in" is dropped after that.
        while (n > 1)
        {
            var lower = toks[n - 1].ToLowerInvariant();
            var matched = lang.IsPolarYesNoAux(lower) || IsSpatialPrep(lang, lower) ||
                lower is "from" or "born" or "died" or "make" or "die" or "do" or "detail" or "depth";
            if (!matched) break;
            n--;
        }
        if (n >= 2 && string.Equals(toks[n - 1], "in", StringComparison.OrdinalIgnoreCase))
            n -= 1;
        return string.Join(' ', toks, 0, n);
    }

    private static string StripLeadingDeterminers(Vocab.Vocab vocab, string s)
    {
        var toks = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var start = 0;
        var end = toks.Length;
        // Leading determiners are dropped, but the last word is always kept.
        while (start + 1 < end)
        {
            var lower = toks[start].ToLowerInvariant();
            if (!vocab.TryGetId(lower, out var w) || vocab.Class(w) != OpClass.Det)
                break;
            start++;
        }
        return string.Join(' ', toks, start, end - start);
    }

    private static List<string> PredicateContentTokens(
        Context ctx,
        ILanguage lang,
        string prompt,
        string subjectSurface)
    {
        var trimmed = prompt.Trim();
        var end = trimmed.Length;
        var terminators = lang.SentenceTerminatorChars;
        while (end > 0 && terminators.Contains(trimmed[end - 1])) end--;
        var lower = trimmed[..end].ToLowerInvariant();

        var subjectSet = new HashSet<string>(
            subjectSurface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);

        var kept = new List<string>();
        foreach (var raw in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = new string(raw.Where(char.IsLetterOrDigit).ToArray());
            // Words shorter than 3 letters are dropped, along with subject words and words missing
            // from the vocabulary.
            if (word.Length < 3) continue;
            if (subjectSet.Contains(word)) continue;
            if (!ctx.Vocab.TryGetId(word, out var w)) continue;
            var cls = ctx.Vocab.Class(w);
            if (cls is not (OpClass.CommonNoun or OpClass.Verb)
                && !ctx.Vocab.IsVerbForm(w))
                continue;

            // Keep the lemma and its past tense beside the surface word so article
            // sentences in either form pass the anchor gate.
            var lemma = ctx.Vocab.Lemma(w);
            var lemmaDiffers = !string.IsNullOrEmpty(lemma)
                && !string.Equals(lemma, word, StringComparison.Ordinal);
            if (lemmaDiffers) kept.Add(lemma);
            var verbBase = lemmaDiffers ? lemma : word;
            var past = lang.PastTense(verbBase);
            // Past tense is added only when it differs from both the base and the surface word,
            // which avoids duplicates.
            if (past.Length > 0 && past != verbBase && past != word)
                kept.Add(past);
            kept.Add(word);
        }
        return kept;
    }

    private static bool HasDedicatedArticle(Context ctx, string subjectSurface)
    {
        var subjectLower = subjectSurface.ToLowerInvariant();
        var subjectStart = subjectLower + " ";
        var subjectEnd = " " + subjectLower;
        foreach (var a in ctx.Articles.All)
        {
            var surfLower = ctx.Vocab.Surface(a.Subject.SurfaceId).ToLowerInvariant();
            if (surfLower == subjectLower)
                return true;
            if (surfLower.StartsWith(subjectStart, StringComparison.Ordinal))
                return true;
            if (surfLower.EndsWith(subjectEnd, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static bool IsSpatialPrep(ILanguage lang, string word)
        => word is "in" or "at" or "on" or "by" or "to" or "near" or "from" or "into" or "onto" or "over" or "under";

    /// <summary>Apply the per-step qualifier filter: comparator paragraphs bypass it, causal/counterfactual candidates use the strict filter with required role tokens (passages and event narratives pass through unfiltered), single-subject paragraphs take the standard filter, multi-subject ones keep their subjects.</summary>
    private static SubjectParagraph ApplyQualifierFilter(
        Context ctx,
        SubQuestion subq,
        SubjectParagraph para)
    {
        if (subq.Qualifier.Count == 0 || ThinkingHelpers.IsComparatorParagraph(para))
            return para;

        if (IsCausalOrCounterfactual(subq))
        {
            // Causal passages and event narratives are already anchored on the
            // subject; leave them unfiltered.
            if (para.Lines.Count > 0
                && para.Lines.All(l =>
                    string.Equals(l.Shape, "causal-passage", StringComparison.Ordinal)
                    || string.Equals(l.Shape, "event-narrative", StringComparison.Ordinal))
                && para.Sentences.Count > 0)
                return para;
            var valueTokens = new List<string>();
            var roleTokens  = new List<string>();
            foreach (var q in subq.Qualifier)
            {
                if (q.StartsWith(CausalRolePrefix, StringComparison.Ordinal))
                    roleTokens.Add(q[CausalRolePrefix.Length..]);
                else
                    valueTokens.Add(q);
            }
            return QualifierFilter.FilterByQualifierStrictWithRequired(
                para, valueTokens, roleTokens);
        }

        if (subq.Subjects.Count < 2)
        {
            return QualifierFilter.FilterByQualifier(para, subq.Qualifier);
        }

        return QualifierFilter.FilterByQualifierKeepingSubjects(
            para, subq.Qualifier, subq.Subjects);
    }

    /// <summary>Extending capture — appends this causal sub-question's new sentences to the prior answer. When the primary causal subject is not among this sub-question's subjects, only sentences mentioning it are appended; sentences already contained in the prior answer or in an accepted addition are skipped.</summary>
    private static bool AggregateCausalSentences(
        ThinkingPlan plan,
        SubQuestion subq,
        List<string> answers,
        SubjectParagraph para)
    {
        if (answers.Count == 0) return false;
        var priorIdx = answers.Count - 1;
        var prior  = answers[priorIdx];
        var priorLower = prior.ToLowerInvariant();
        var primarySubj = (PrimaryCausalSubject(plan, subq) ?? string.Empty).ToLowerInvariant();
        // Despite its name, this flag is true when the primary subject is NOT one of this step's
        // subjects, and only then must added sentences mention it.
        var subqHasPrimary = primarySubj.Length > 0 &&
            !subq.Subjects.Any(s => string.Equals(s, primarySubj, StringComparison.OrdinalIgnoreCase));
        var additions = new List<string>();
        foreach (var sLine in para.Sentences)
        {
            var sLower = sLine.ToLowerInvariant();
            // Keep unrelated content out: sentences must mention the primary subject
            // when this sub-question is about something else.
            if (subqHasPrimary && !sLower.Contains(primarySubj, StringComparison.Ordinal))
                continue;
            // Duplicate checks are plain lower-cased substring tests against the prior answer and
            // the additions already accepted.
            if (priorLower.Contains(sLower, StringComparison.Ordinal)) continue;
            // Reject if a single already-accepted addition fully contains this
            // candidate.
            if (additions.Any(a => a.ToLowerInvariant().Contains(
                sLower, StringComparison.Ordinal)))
                continue;
            additions.Add(sLine);
        }
        if (additions.Count > 0)
            answers[priorIdx] = prior + " " + string.Join(' ', additions);
        // True is returned even when nothing was appended, so the caller treats the step as
        // aggregated and composes no separate answer.
        return true;
    }

    /// <summary>Counterfactual hedge — leads a "what if X" answer with the language's hedge template, naming the primary subject in its corpus-defined casing.</summary>
    private static string RenderCounterfactualHedgeOrPlain(
        Context ctx,
        ThinkingPlan plan,
        SubQuestion subq,
        SubjectParagraph para)
    {
        if (!subq.Rationale.StartsWith("counterfactual", StringComparison.Ordinal))
            return string.Join(' ', para.Sentences);
        var template = ctx.Language.CounterfactualHedgeTemplate;
        if (template.Length == 0)
            return string.Join(' ', para.Sentences);
        // Pick the counterfactual sub-q's primary subject for the hedge.
        var primary = PrimaryCausalSubject(plan, subq) ?? string.Empty;
        var primaryLower = primary.ToLowerInvariant();
        // Resolve the corpus-defined casing: compound display → vocab display →
        // title-cased input.
        var displayName = ResolveDisplayName(ctx, primaryLower, primary);
        var hedge = template.Replace("{0}", displayName) + " ";
        return hedge + string.Join(' ', para.Sentences);
    }

    /// <summary>Resolve a subject's corpus-native casing for hedge surfacing. Try an upper-case compound display first, then an upper-case vocab display; if neither, title-case the input string.</summary>
    private static string ResolveDisplayName(Context ctx, string primaryLower, string fallback)
    {
        var compoundId = ctx.Compounds.TryLookup(primaryLower);
        if (compoundId is { } cid)
        {
            var entry = ctx.Compounds.Get(cid);
            if (entry is not null && entry.Display.Length > 0
                && char.IsAsciiLetterUpper(entry.Display[0]))
                return entry.Display;
        }
        if (ctx.Vocab.TryGetId(primaryLower, out var terminus))
        {
            var surface = ctx.Vocab.Display(terminus);
            if (surface.Length > 0 && char.IsAsciiLetterUpper(surface[0]))
                return surface;
        }
        // Corpus casing is used only when it starts with an ASCII capital letter; otherwise every
        // word of the input is title-cased.
        return TitleCase(fallback);
    }

    private static string TitleCase(string s)
    {
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
        }
        return string.Join(' ', parts);
    }

    /// <summary>Look-harder retry: when a causal sub-question's candidates all filter
    /// empty and auto-research is wired, research the primary causal subject, re-compose
    /// the causal passage once, and accept a non-empty answer.
    /// </summary>
    private static bool TryLookHarderRetry(
        Context ctx,
        ThinkingPlan plan,
        SubQuestion subq,
        int perSubqLimit,
        Tracer tracer,
        out string answer)
    {
        answer = string.Empty;
        if (ctx.AutoResearcher is null) return false;
        var primary = PrimaryCausalSubject(plan, subq);
        if (string.IsNullOrEmpty(primary)) return false;
        tracer.Record(TraceKind.EvalPartition,
            $"causal look-harder: all candidates filtered empty → auto-research \"{primary}\"");
        var stored = ctx.AutoResearcher.Research(primary, subq.Prompt, tracer);
        if (stored <= 0) return false;
        ctx.Maintenance?.RebuildEntityStore();
        ctx.Maintenance?.RebuildNgramOracle();
        var values = new List<string>();
        var roles = new List<string>();
        foreach (var q in subq.Qualifier)
        {
            if (q.StartsWith(CausalRolePrefix, StringComparison.Ordinal))
                roles.Add(q[CausalRolePrefix.Length..]);
            else
                values.Add(q);
        }
        var isCF = subq.Rationale.StartsWith("counterfactual", StringComparison.Ordinal);
        var para = CausalPassageComposer.ComposeCausalPassagesWithMinReliability(
            ctx.AsCausalContext(), primary, values, roles,
            perSubqLimit, minSourceReliability: isCF ? ReliabilityFloor : (byte)0);
        if (para.Sentences.Count == 0) return false;
        answer = string.Join(' ', para.Sentences);
        return true;
    }

    /// <summary>One-line fixed-width snippet for stepwise trace logging.</summary>
    private static string ShortPromptSnippet(string prompt, int maxLen = 60)
    {
        if (string.IsNullOrEmpty(prompt) || prompt.Length <= maxLen)
            return prompt;
        // For prompts longer than maxLen the snippet is exactly maxLen characters: maxLen - 3
        // characters plus "...".
        return prompt[..(maxLen - 3)] + "...";
    }
    /// <summary>True when the sub-question came from a causal prompt (kind / rationale matches).</summary>
    private static bool IsCausalOrCounterfactual(SubQuestion subq) =>
        subq.Rationale.StartsWith("causal/why", StringComparison.Ordinal) ||
        subq.Rationale.StartsWith("counterfactual", StringComparison.Ordinal);


    /// <summary>True when a causal/counterfactual sub-question extends an earlier causal sub-question with the same prompt and a non-empty prior answer exists to aggregate into.</summary>
    private static bool IsExtendingCausal(
        ThinkingPlan plan,
        int currentIdx,
        SubQuestion subq,
        List<string> answers)
    {
        if (!IsCausalOrCounterfactual(subq)) return false;
        if (answers.Count == 0) return false; // no prior to aggregate into
        if (string.IsNullOrEmpty(answers[^1])) return false;
        for (var j = 0; j < currentIdx; j++)
        {
            var earlier = plan.SubQuestions[j];
            if (!string.Equals(earlier.Prompt, subq.Prompt, StringComparison.Ordinal))
                continue;
            if (IsCausalOrCounterfactual(earlier))
                return true;
        }
        return false;
    }


    /// <summary>True when a later causal/counterfactual sub-question has the same prompt.</summary>
    private static bool HasLaterCausalForPrompt(ThinkingPlan plan, int currentIdx, SubQuestion subq)
    {
        for (var j = currentIdx + 1; j < plan.SubQuestions.Count; j++)
        {
            var later = plan.SubQuestions[j];
            if (!string.Equals(later.Prompt, subq.Prompt, StringComparison.Ordinal))
                continue;
            if (!IsCausalOrCounterfactual(later))
                continue;
            return true;
        }
        return false;
    }


    /// <summary>The first subject of the first causal/counterfactual sub-question (with subjects) sharing this prompt. Falls back to <paramref name="subq"/>'s first subject, or null.</summary>
    private static string? PrimaryCausalSubject(ThinkingPlan plan, SubQuestion subq)
    {
        // The plan's first causal step with this prompt decides the primary subject, so all steps
        // sharing the prompt name the same subject.
        foreach (var sq in plan.SubQuestions)
        {
            if (!string.Equals(sq.Prompt, subq.Prompt, StringComparison.Ordinal)) continue;
            if (IsCausalOrCounterfactual(sq) && sq.Subjects.Count > 0)
                return sq.Subjects[0];
        }
        return subq.Subjects.Count > 0 ? subq.Subjects[0] : null;
    }


    /// <summary>Cache the resolved subject so the next "Tell me about it." turn can anaphora-resolve.</summary>
    private static void CacheSubjectForAnaphora(
        Context ctx,
        Session session,
        SubQuestion subq)
    {
        var resolved = ResolveSessionSubject(ctx, subq);
        if (!string.IsNullOrEmpty(resolved)) session.LastResolvedSubject = resolved;
    }

    /// <summary>Keeps the anaphora cache warm for steps that produced content.</summary>
    private static void RecordTurnFromAnswer(
        Context ctx,
        Session session,
        SubQuestion subq,
        string answer)
    {
        var resolved = ResolveSessionSubject(ctx, subq);
        if (!string.IsNullOrEmpty(resolved)) session.LastResolvedSubject = resolved;
    }

    private static string? ResolveSessionSubject(
        Context ctx,
        SubQuestion subq)
    {
        var lang = ctx.Language;
        var raw = subq.Subjects.Count > 0
            ? subq.Subjects[0]
            : lang.ParseQuestion(subq.Prompt)?.SubjectSurface;
        if (string.IsNullOrEmpty(raw)) return null;
        var s = StripTrailingTail(lang, raw);
        if (s.Length == 0) s = raw;
        // Longest leading run of words matching a known compound or vocab entry.
        var toks = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The longest leading run of words that is a known compound or vocabulary entry becomes
        // the cached anaphora subject.
        for (var cut = toks.Length; cut >= 1; cut--)
        {
            var candidate = string.Join(' ', toks[..cut]);
            var lower = candidate.ToLowerInvariant();
            if (ctx.Compounds.TryLookup(lower) is not null ||
                ctx.Vocab.TryGetId(lower, out _))
                return candidate;
        }
        return s;
    }
}
