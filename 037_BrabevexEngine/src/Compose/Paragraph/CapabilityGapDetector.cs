using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Records a capability gap only when the noun is real. A gap is what a word
/// knows is missing; a missing word is not a gap. An unknown word must not be
/// frozen as an unanswerable "no fact".
/// </summary>
public static class CapabilityGapDetector
{
    /// <summary>
    /// Appends a gap row unless the subject is unresolvable unknown vocabulary.
    /// A known subject records with its provenance and marks the session; an
    /// unknown one records nothing, so a later request can still resolve it.
    /// </summary>
    public static bool RecordIfKnown(
        CapabilityGapStore store,
        CausalReasoner.Context ctx,
        string kind,
        string subject,
        string detail,
        Tracer tracer,
        Substrate.Tools.ToolSpecStore? toolSpecs = null,
        Substrate.CodeGraph.Store? code = null,
        Substrate.Bridge.Store? bridge = null,
        Reason.Session? session = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentNullException.ThrowIfNull(tracer);
        // A null store means gap recording is off; this is treated as not recorded rather than as
        // an error.
        if (store is null)
        {
            return false;
        }

        // Unknown words are never stored, so a gap cannot stand in for a word the system simply
        // has not learned yet.
        if (!SubjectKnown(ctx, subject))
        {
            return false;
        }

        // The gap is stored before drafting a tool spec or tracing, so those steps describe a row
        // that exists.
        store.Record(kind, subject, detail, Provenance(ctx, subject));
        ToolSpecRecorder.DraftFromGap(toolSpecs, kind, subject, detail, code, bridge);
        tracer.Record(TraceKind.CapabilityGap, $"capability gap recorded: {kind} for \"{subject}\"");
        if (session is not null)
        {
            // Session flags are set only after a successful record, letting the rest of the turn
            // see which gap was last stored.
            session.CapabilityGapRecordedThisTurn = true;
            session.LastRecordedGapKind = kind;
            session.LastRecordedGapSubject = subject;
        }
        return true;
    }

    /// <summary>True when the subject resolves to a substrate record.</summary>
    public static bool SubjectKnown(CausalReasoner.Context ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        return SubjectRecords(ctx, subject).Any();
    }

    /// <summary>
    /// The compose confidence class, derived from the source of the subject's
    /// records: public when all are public, private when any is private,
    /// otherwise unknown.
    /// </summary>
    public static SourceClass Provenance(CausalReasoner.Context ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        bool any = false, allPublic = true, anyPrivate = false;
        foreach (var r in SubjectRecords(ctx, subject))
        {
            var article = ctx.Articles.Get(r.ArticleId);
            if (article is null)
            {
                // Records whose article is gone add no evidence to the provenance.
                continue;
            }

            any = true;
            var cls = article.Origin.Class;
            if (cls == SourceClass.Private)
            {
                anyPrivate = true;
            }

            // Unknown-class articles also clear allPublic, so a mix of public and unknown yields
            // Unknown.
            if (cls != SourceClass.Public)
            {
                allPublic = false;
            }
        }

        // Private outranks unknown: one private record makes the whole subject Private; no
        // surviving records gives Unknown.
        return any
            ? (allPublic ? SourceClass.Public : anyPrivate ? SourceClass.Private : SourceClass.Unknown)
            : SourceClass.Unknown;
    }

    private static IEnumerable<GrammarTriples.Record> SubjectRecords(CausalReasoner.Context ctx, string subject)
    {
        // Known = a record anywhere on the subject, whether it is the head or is
        // mentioned in a direct object. A new noun is not yet known
        // under either role, so it stays correctable.
        var candidates = Compare.ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        // A record is one fact per article sentence, verb and object, so the same fact reached by
        // several keys or both directions is yielded once.
        var seen = new HashSet<(uint, uint, string, string)>();
        foreach (var key in candidates)
        {
            foreach (var r in ctx.Store.Query(key, verbFilter: null))
            {
                if (Fresh(seen, r))
                {
                    yield return r;
                }
            }

            // Reverse lookup finds records where the subject is the object, so a noun only ever
            // mentioned as an object still counts as known.
            foreach (var r in ctx.Store.QueryReverse(key, verbFilter: null))
            {
                if (Fresh(seen, r))
                {
                    yield return r;
                }
            }
        }
    }

    private static bool Fresh(HashSet<(uint, uint, string, string)> seen, GrammarTriples.Record r) =>
        seen.Add((r.ArticleId, r.SentenceIdx, r.Verb, r.Obj?.Key() ?? string.Empty));
}
