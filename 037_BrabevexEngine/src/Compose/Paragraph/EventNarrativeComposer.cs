namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// F2 A15-2 #242 — Event-Logic Grammar "special branch" narrative shape.
/// Collects the action/event triples in which the subject (or one of its
/// candidate keys) is the agent or the patient, removes competing senses,
/// and renders each event step as an independent English clause.
///
/// <para>Row shape per step is a structural column copy (surface, relation,
/// verb, tense) into a <see cref="Substrate.Triple"/> rendered through
/// <see cref="SentenceRenderer"/>, NEVER a glyph-painted step (Rule #1
/// column-purity). Agent-side steps come first, then patient-side steps;
/// duplicate rendered sentences are emitted once.</para>
/// </summary>
public static class EventNarrativeComposer
{
    /// <summary>Shape label recorded on every <see cref="ComposedLine"/> this
    /// composer emits — the per-line audit names the event-narrative shape.</summary>
    public const string ShapeName = "event-narrative";

    /// <summary>Compose a subject paragraph from the event triples (action
    /// relations with a non-empty verb) in which the subject is the agent or
    /// patient. Empty paragraph when the store carries no such evidence for
    /// the subject (this walks already-extracted STRUCTURAL RECORDS, never
    /// chained premises).</summary>
    /// <param name="ctx">Reasoner context — the SINGLE substrate citation
    /// (store + vocab + compound/entity/article + n-gram oracle + language
    /// adapter).</param>
    /// <param name="subject">Aboutness subject / HoleTerm-bound clue.</param>
    /// <param name="limit">Comprehension cap (max sentences).</param>
    public static SubjectParagraph Compose(
        CausalReasoner.Context ctx, string subject, int limit)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);

        var paragraph = new SubjectParagraph { Subj = subject };
        // A non-positive limit returns an empty paragraph with no store queries.
        if (limit <= 0) return paragraph;

        var candidateKeys = Compare.ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        // With no candidate keys there is nothing to look up.
        if (candidateKeys.Count == 0) return paragraph;

        // One record per (subject, verb, object, article) signature across
        // both sides, so an aliased row never spawns repeated steps.
        var asAgent = new List<Substrate.GrammarTriples.Record>();
        var asPatient = new List<Substrate.GrammarTriples.Record>();
        // The seen set is shared across all queries, so a record found on both the agent and
        // patient side stays where it was first added. Agent-side lookups run first, so agent
        // placement wins.
        var seen = new HashSet<(string Subj, string Verb, string Obj, uint Article)>();
        foreach (var key in candidateKeys)
        {
            foreach (var r in ctx.Store.Query(key, null))
            {
                if (IsEvent(r) && seen.Add(Sig(r))) asAgent.Add(r);
            }
            foreach (var r in ctx.Store.QueryAllBySurface(key, null))
            {
                if (IsEvent(r) && seen.Add(Sig(r))) asAgent.Add(r);
            }
            foreach (var r in ctx.Store.QueryReverse(key, null))
            {
                if (IsEvent(r) && seen.Add(Sig(r))) asPatient.Add(r);
            }
            foreach (var r in ctx.Store.QueryReverseByHead(key, null))
            {
                if (IsEvent(r) && seen.Add(Sig(r))) asPatient.Add(r);
            }
        }
        // The action query runs in a second pass, after all direct store queries for every key.
        // Records it finds only fill gaps and never take over an earlier side assignment.
        foreach (var key in candidateKeys)
        {
            foreach (var r in Reason.GrammarReasoner.QueryAction(ctx.Store, ctx.Vocab, ctx.Language, null, null, key))
            {
                if (IsEvent(r) && seen.Add(Sig(r))) asPatient.Add(r);
            }
        }

        // Agent steps precede patient steps in the narrative, and each side keeps its query order.
        var events = asAgent.Concat(asPatient).ToList();
        // Shared sense-purity helper: a homograph's competing-sense
        // event steps are removed.
        events = Compare.ReasonerKeys.ExcludeCompetingSenses(events, subject, ctx.Compounds, ctx.Articles);
        if (events.Count == 0) return paragraph;

        var renderer = new SentenceRenderer(ctx.Language);
        foreach (var record in events)
        {
            // The limit is checked before rendering, so at most limit sentences are emitted.
            // Skipped empty or duplicate renderings do not count against it.
            if (paragraph.Sentences.Count >= limit) break;

            var sentence = RenderEvent(ctx, renderer, record);
            if (sentence.Length == 0) continue;
            // Two different records can render to the same text, for example after pretty-casing.
            // Matching ignores case, and the first wins. This is a linear scan, bounded by limit.
            if (paragraph.Sentences.Any(s => string.Equals(s, sentence, StringComparison.OrdinalIgnoreCase)))
                continue;

            paragraph.Sentences.Add(sentence);
            paragraph.Lines.Add(new ComposedLine
            {
                Sentence = sentence,
                ArticleId = record.ArticleId,
                Shape = ShapeName,
            });
        }
        // True emitted count pinned to the Prose length.
        paragraph.Emitted = paragraph.Sentences.Count;
        return paragraph;
    }

    /// <summary>An event step: an action relation carrying a verb.</summary>
    private static bool IsEvent(Substrate.GrammarTriples.Record r)
    {
        var isAction = r.Relation is Substrate.TripleRelation.Did or Substrate.TripleRelation.DidIntrans;
        // Verbless action or event rows are excluded because they cannot render as a clause.
        return isAction && r.Verb.Length > 0;
    }

    private static (string Subj, string Verb, string Obj, uint Article) Sig(Substrate.GrammarTriples.Record r)
    {
        // Verbs are lowercased so that case variants of one verb collapse. A missing object maps
        // to an empty key so that subject-only events still get a signature.
        return (r.Subj.Key(), r.Verb.ToLowerInvariant(), r.Obj?.Key() ?? string.Empty, r.ArticleId);
    }

    /// <summary>
    /// Render one event triple to an English narrative clause through the
    /// shared <see cref="SentenceRenderer"/> instance (Rule #1 column-purity:
    /// subject key → verb → optional object key; the sentence is assembled
    /// from the TERM COLUMNS, never a glyph-painted step). Entity keys are
    /// pretty-cased to the corpus-form canonical display label; the bare
    /// surface is the fallback for a term without a display label.
    /// </summary>
    private static string RenderEvent(
        CausalReasoner.Context ctx, SentenceRenderer renderer, Substrate.GrammarTriples.Record r)
    {
        var subject = Compare.ReasonerKeys.PrettyKey(
            r.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
        // When PrettyKey returns empty, the raw surface keeps the clause from losing its subject.
        if (subject.Length == 0) subject = r.Subj.Surface;
        // The object stays null for subject-only events, so the renderer produces an intransitive
        // clause.
        var obj = default(string);
        if (r.Obj is not null)
        {
            obj = Compare.ReasonerKeys.PrettyKey(
                r.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            if (obj.Length == 0) obj = r.Obj.Surface;
        }

        var clause = new Substrate.Triple
        {
            Subject = new Substrate.TripleEntity(subject),
            Relation = r.Relation,
            Verb = r.Verb,
            Object = obj is null
                ? null
                : new Substrate.TripleEntity(obj),
            Tense = r.Tense,
        };

        var sentence = renderer.Render(clause).Trim();
        // A rendering of at most one character is no clause.
        if (sentence.Length <= 1) return string.Empty;
        return sentence;
    }
}
