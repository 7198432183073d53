using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Substrate;

/// Spec §7a. Entity-kind typing (Person/Place/Thing/Idea/Time) from two CONVERGENT,
/// 0-FLOORED channels (does NOT ride CommunityExtractor's convergence gate):
///   Channel 1 — the substrate's OWN structured assertions:
///     (a) a fact whose subject IS or HAS-HEAD the entity ⇒ its `kind`
///         (`the kind of X is a K`), and
///     (b) the entity as an `is-a` OBJECT ⇒ the kind of that noun (`a office is a place`).
///   (a) and (b) are OR'd for the `Kind` axis, not convergence-gated. Both are SIR facts
///   ingested once, so on their own they bind the very first ask.
///   Channel 2 — distributional similarity to per-type anchor nouns, over the windowed
///     dense strength (§0b/§0c). Below the noise floor it types `Unknown`, never `Thing`.
public static class EntityTyper
{
    /// Cosine floor: a mean similarity at or below it leaves the distributional channel at
    /// `Unknown`.
    private const double DistributionalFloor = 0.03;

    /// Everything the typer reads. Built once per run from the DIALOGUE snapshot and reused
    /// for every (entity, ask). The grammar store is opened read-only.
    public sealed record Context(
        IWindowedCooccurrence Windowed,
        GrammarTriples.Store Grammar,
        Brabevex.Engine.Vocab.Vocab Vocab,
        Brabevex.Engine.Language.ILanguage Language);

    /// Spec §7a. Types a surface span, READ FROM `ctx` — the typing law. The channels, in order:
    ///   (a) declared — the span's head is itself an anchor noun with a kind.
    ///   (b) is-a objects — the span (and its head) as an `is-a` SUBJECT (`ost is an office`),
    ///       whose object's head declares the kind.
    ///   (c) distributional — the mean cosine to each kind's anchor nouns, above the floor.
    /// The first channel that yields a kind wins; a purely numeric head types as `Time`;
    /// `Unknown` otherwise.
    public static CoarseType TypeOf(Context ctx, string surface)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(surface);
        // Anchors are rebuilt on every call here; callers typing many surfaces should build them
        // once and use TypeWith.
        return TypeWith(ctx, BuildAnchors(ctx), surface);
    }

    /// The anchor pass: the per-type anchor ids depend only on the substrate, so a caller that
    /// types many surfaces computes them ONCE and threads them.
    internal static IReadOnlyDictionary<CoarseType, uint[]> BuildAnchors(Context ctx)
    {
        var anchors = new Dictionary<CoarseType, List<uint>>();
        foreach (var (noun, kind) in ctx.Language.KindAnchorNouns)
        {
            // A kind string outside person/place/thing/idea parses to Unknown and contributes no
            // anchor; "time" is not an anchor kind, since Time comes only from a numeric head.
            var t = ParseCoarse(kind);
            if (t == CoarseType.Unknown)
            {
                continue;
            }
            // An anchor noun absent from the vocabulary or the windowed store cannot be compared,
            // so it is dropped rather than counted as zero similarity.
            if (!ctx.Vocab.TryGetId(noun, out var id) || !ctx.Windowed.Has(id))
            {
                continue;
            }
            if (!anchors.TryGetValue(t, out var list))
            {
                anchors[t] = list = new List<uint>();
            }
            list.Add(id);
        }
        // Kinds with no usable anchor get no entry at all, so the distributional loop never sees
        // an empty kind.
        return anchors.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    }

    /// Types a surface from already-built anchors. Used where many entities are typed
    /// against the same substrate.
    internal static CoarseType TypeWith(Context ctx, IReadOnlyDictionary<CoarseType, uint[]> anchorsById, string surface)
    {
        // Only the last space-separated word is typed, so "the old office" types by "office".
        var head = Head(surface);
        if (head.Length == 0)
        {
            return CoarseType.Unknown;
        }
        // An all-digit head such as "1999" types as Time before any declared kind is consulted, so
        // no assertion can override it.
        if (IsTemporal(head))
        {
            return CoarseType.Time;
        }

        // Declared kind from the substrate's own assertions: first the head itself as an
        // anchor noun, then the heads of the span's is-a objects (`ost is an office` types
        // by `office`).
        if (ctx.Language.KindAnchorNouns.TryGetValue(head, out var declared))
        {
            var t = ParseCoarse(declared);
            if (t != CoarseType.Unknown)
            {
                return t;
            }
        }
        // The full span is lowercased to match the lowercase head, so the is-a lookup finds both
        // keys under one casing.
        var full = surface.Trim().ToLowerInvariant();
        // Is-a object heads come back in store order, and the first one with a known kind wins;
        // two objects declaring different kinds resolve by that order.
        foreach (var headOfObject in IsaObjectHeads(ctx, full, head))
        {
            if (ctx.Language.KindAnchorNouns.TryGetValue(headOfObject, out declared))
            {
                var t = ParseCoarse(declared);
                if (t != CoarseType.Unknown)
                {
                    return t;
                }
            }
        }

        // Distributional channel — the cosine assignment.
        if (!ctx.Vocab.TryGetId(head, out var id) || !ctx.Windowed.Has(id))
        {
            return CoarseType.Unknown;
        }

        var best = CoarseType.Unknown;
        // Starting the best score at the floor means a mean must beat 0.03 strictly to count; a
        // span whose best mean is 0.03 or lower stays Unknown, never Thing.
        double bestSim = DistributionalFloor;
        foreach (var (type, anchorIds) in anchorsById)
        {
            double sum = 0;
            int n = 0;
            foreach (var aid in anchorIds)
            {
                // The entity is skipped when it is itself an anchor, so its self-similarity cannot
                // inflate its own kind's mean.
                if (aid == id)
                {
                    continue;
                }
                sum += ctx.Windowed.Similarity(id, aid);
                n++;
            }
            // A kind whose only anchor was the entity itself has no mean and is skipped instead of
            // dividing by zero.
            if (n == 0)
            {
                continue;
            }
            double mean = sum / n;
            // Strict greater-than keeps the earlier kind on a tie, so dictionary enumeration order
            // decides equal means.
            if (mean > bestSim)
            {
                bestSim = mean;
                best = type;
            }
        }
        return best;
    }

    private static CoarseType ParseCoarse(string kind) => kind switch
    {
        "person" => CoarseType.Person,
        "place" => CoarseType.Place,
        "thing" => CoarseType.Thing,
        "idea" => CoarseType.Idea,
        _ => CoarseType.Unknown,
    };

    private static bool IsTemporal(string head)
    {
        foreach (var ch in head)
        {
            if (!char.IsDigit(ch))
            {
                return false;
            }
        }
        // The length check keeps an empty head from passing vacuously, since the loop accepts any
        // string without a non-digit.
        return head.Length > 0;
    }

    /// The distinct is-a OBJECT heads of the span `X is <object>`, looked up under the full
    /// span and under its head.
    private static IEnumerable<string> IsaObjectHeads(Context ctx, string full, string selfHead)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        // When the span is a single word it equals its head, and querying it once avoids scanning
        // the same records twice.
        foreach (var key in full == selfHead ? new[] { full } : new[] { full, selfHead })
        {
            // Both the subject-keyed index and the surface-keyed index.
            foreach (var record in System.Linq.Enumerable.Concat(
                ctx.Grammar.Query(key, null), ctx.Grammar.QueryBySurface(key, null)))
            {
                if (record.Relation != TripleRelation.IsA || record.Obj is not { } obj)
                {
                    continue;
                }
                var h = Head(obj.Surface);
                // An object whose head equals the entity's own head is skipped, so "office is an
                // office" cannot type itself; the set drops repeats across both keys and both
                // indexes.
                if (h.Length > 0 && !System.StringComparer.Ordinal.Equals(h, selfHead) && seen.Add(h))
                {
                    yield return h;
                }
            }
        }
    }

    private static string Head(string surface)
    {
        var s = surface.Trim().ToLowerInvariant();
        // Splitting on the last space takes the final word; "grey mouser academy" gives "academy".
        var sp = s.LastIndexOf(' ');
        return sp < 0 ? s : s[(sp + 1)..];
    }
}
