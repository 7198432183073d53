using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Substrate;

/// Spec §1b Tier-2 precedence, at ANSWER time.
///
/// A session-private fact (one whose source kind's privacy class is Private) takes precedence
/// over a general-knowledge fact of the same fact SHAPE, but only when BOTH are:
///   (a) asserting the SAME subject + relation, and
///   (b) objects are DIFFERENT — "my AR is my JOB" superseded by "my AR is Grey Mouser's
///       academy" is a CORRECTION; the SAME object twice isn't a correction, it's a
///       reinforcement (the second ingest is a dedup hit and adds no competing claim at all).
///
/// Non-destructive: nothing deletes the superseded general-knowledge fact. It stays available
/// for any query that isn't grounded in the user's own correction.
public static class FactPrecedence
{
    /// Strength boost for a session-private fact, above the largest possible
    /// general-knowledge strength (spec §V1'.2f — bucket select). Consistent with spec
    /// §1b Tier-2 precedence ("session fact > general knowledge").
    public const double PrivateStrengthBoost = 1e9;

    /// Whether a fact came from a session-private source — its source kind's privacy class is
    /// Private. False for a missing provenance.
    public static bool IsSessionPrivate(Source provenance)
        => provenance is { } source && source.Kind.PrivacyClass() == SourceClass.Private;

    /// Orders two facts by RankKey: positive when `a` should win over `b`.
    public static int Compare(GrammarTriples.Record a, GrammarTriples.Record b)
    {
        System.ArgumentNullException.ThrowIfNull(a);
        System.ArgumentNullException.ThrowIfNull(b);
        return RankKey(a.Provenance).CompareTo(RankKey(b.Provenance));
    }

    /// Returns whichever competitor should win the query. Ties (identical rank) keep the earlier
    /// one, preserving the caller's own iteration order; null when there are no competitors.
    public static GrammarTriples.Record Prefer(IEnumerable<GrammarTriples.Record> competitors)
    {
        System.ArgumentNullException.ThrowIfNull(competitors);
        GrammarTriples.Record? best = null;
        foreach (var c in competitors)
        {
            // Strict greater-than keeps the first of equal-ranked competitors. An empty sequence
            // leaves best null, and null is returned despite the non-nullable signature.
            if (best is null || Compare(c, best) > 0)
            {
                best = c;
            }
        }
        return best!;
    }

    /// True when `candidate` is a general-knowledge fact superseded by a session-private
    /// CORRECTION of the same subject+relation with a different object (spec §1b Tier-2) —
    /// i.e. its OWN slot specifically, where ClaimRetriever/EntityRetriever.Retrieve would
    /// otherwise surface both. False whenever `candidate` itself is session-private: a fact is
    /// never "superseded" by itself, only by a STRICTLY FRESHER one with a different object.
    public static bool IsSupersededForAnswer(GrammarTriples.Store grammar, GrammarTriples.Record candidate)
    {
        System.ArgumentNullException.ThrowIfNull(grammar);
        System.ArgumentNullException.ThrowIfNull(candidate);

        // A private candidate is never superseded, so one private correction cannot hide another
        // private fact from this check.
        if (IsSessionPrivate(candidate.Provenance))
        {
            return false;
        }

        var subjSurface = candidate.Subj.Surface;
        if (string.IsNullOrWhiteSpace(subjSurface))
        {
            return false;
        }

        var localKey = candidate.Subj.Key();
        var rel = candidate.Relation;
        var objSurface = candidate.Obj?.Surface ?? string.Empty;

        // Supersession needs a private rival with a higher rank than the candidate, not just any
        // private rival.
        return TrySupersedingPrivate(grammar, localKey, subjSurface, rel, objSurface, candidate.Provenance);
    }

    /// For an EXCLUSIVE slot claim ("my AR is my JOB"), decide whether a question's NAMED goal is
    /// the STALE value — one a session-private record superseded — and, if so, return the
    /// REPLACING value. "What is my AR?" with goal "job" yields "grey mouser academy"; "What's my
    /// NAME?" with goal "name" yields null (name was confirmed, never corrected — nothing
    /// supersedes it).
    ///
    /// goalObject is the user's NAMED goal (what they asked about), NOT the newest stored object. A
    /// private record is "the replacement" only when its object is NOT the goal: if the goal's own
    /// value is itself the private record (reinforcement, the normal confirm case), nothing is
    /// superseded.
    public static string? SupersededExclusiveCorrection(GrammarTriples.Store grammar, string subjKey, string subjSurface, TripleRelation rel, string goalObject)
    {
        System.ArgumentNullException.ThrowIfNull(grammar);
        if (string.IsNullOrWhiteSpace(goalObject))
        {
            return null;
        }

        GrammarTriples.Record? goalRecord = null;
        // Both the key and the raw surface are searched, because a record may be indexed under
        // either one.
        foreach (var r in SubjectRecords(grammar, subjKey).Concat(SubjectRecords(grammar, subjSurface)))
        {
            if (r.Relation == rel)
            {
                if (ObjHeadMatches(r.Obj?.Surface, goalObject))
                {
                    // When the named goal is already a private value, it is the user's own
                    // confirmed answer and nothing replaces it.
                    if (IsSessionPrivate(r.Provenance))
                    {
                        return null; // the goal value IS the private record — confirmed, not stale
                    }
                    goalRecord = r;
                    break;
                }
            }
        }
        if (goalRecord is null || !IsSupersededForAnswer(grammar, goalRecord))
        {
            return null;
        }

        string? replacement = null;
        // Starting from the stale record's rank means a replacement must strictly outrank it;
        // among several private corrections the highest rank, usually the freshest, wins.
        long bestRank = RankKey(goalRecord.Provenance);
        foreach (var r in SubjectRecords(grammar, subjKey).Concat(SubjectRecords(grammar, subjSurface)))
        {
            if (r.Relation == rel && IsSessionPrivate(r.Provenance))
            {
                var o = r.Obj?.Surface;
                if (!string.IsNullOrWhiteSpace(o) && !ObjHeadMatches(o, goalObject))
                {
                    var rk = RankKey(r.Provenance);
                    if (rk > bestRank)
                    {
                        bestRank = rk;
                        replacement = o;
                    }
                }
            }
        }
        return replacement;
    }

    private static bool ObjHeadMatches(string? obj, string goal)
    {
        if (string.IsNullOrWhiteSpace(obj))
        {
            return false;
        }
        var h = Head(obj!);
        var gh = Head(goal);
        // Only the last word is compared, case-insensitively, so "my job" matches goal "job".
        return h.Length > 0 && string.Equals(h, gh, System.StringComparison.OrdinalIgnoreCase);
    }

    private static string Head(string surface)
    {
        var s = surface.Trim().ToLowerInvariant();
        var sp = s.LastIndexOf(' ');
        return sp >= 0 ? s[(sp + 1)..] : s;
    }

    /// True when any fact whose edge identity is `edgeKey` is session-private
    /// (spec §1b Tier-2). `edgeKey` is a subject+relation+VerbCue identity
    /// (GrammarTriples.FactEdgeKey.Of) — deliberately NOT a full triple identity: a person's
    /// whole competing-value slot is ONE identity, so this reads as "is ANY competing value for
    /// this specific person+relation+verb session-private". It is the precondition for
    /// FunctionalContradiction retracting a general-knowledge edge on a session-private
    /// challenger's behalf, without affecting two distinct general-knowledge facts that merely
    /// share a subject+relation when no session-private one is involved at all.
    public static bool EdgeHasPrivateProvenance(GrammarTriples.Store grammar, string edgeKey, Brabevex.Engine.Language.ILanguage language)
    {
        System.ArgumentNullException.ThrowIfNull(grammar);
        System.ArgumentNullException.ThrowIfNull(edgeKey);
        System.ArgumentNullException.ThrowIfNull(language);
        var sep = edgeKey.IndexOf('|');
        // A key with no "|" or an empty subject part cannot name a slot, so it returns false
        // instead of querying everything.
        if (sep <= 0)
        {
            return false;
        }
        var subjKeyPart = edgeKey[..sep];
        foreach (var r in SubjectRecords(grammar, subjKeyPart))
        {
            if (IsSessionPrivate(r.Provenance)
                && string.Equals(GrammarTriples.FactEdgeKey.Of(language, r), edgeKey, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// A sortable provenance rank, monotone in session-private-first then fetch time then
    /// reliability — shared by IsSupersededForAnswer's competition check and Compare/Prefer,
    /// so the two can never disagree about which of two facts wins.
    public static long RankKey(Source provenance)
    {
        var privacy = IsSessionPrivate(provenance) ? 1L : 0L;
        // Only the low 32 bits of the fetch time are kept, so after the 32-bit Unix rollover times
        // compare out of order. Private facts still sort first, because the privacy bit at 40 sits
        // above the time field.
        var unix = (long)((provenance?.FetchedAt ?? 0UL) & 0xFFFF_FFFFUL);
        var reliability = (uint)(provenance?.Kind.Reliability() ?? 0);
        // The layout is privacy at bit 40, time in bits 8–39 and reliability in the low byte. For
        // example, a private fact fetched at 1000 with reliability 3 gives 2^40 + 256000 + 3.
        return (privacy << 40) | (unix << 8) | (reliability & 0xFF);
    }

    private static bool TrySupersedingPrivate(GrammarTriples.Store grammar, string subjKey, string subjSurface, TripleRelation rel, string candObj, Source candProv)
    {
        var candRank = RankKey(candProv);
        // The same record can come back from the key, surface and head indexes, so the hash of its
        // identity fields counts it only once.
        var seen = new HashSet<int>();
        foreach (var r in SubjectRecords(grammar, subjKey).Concat(SubjectRecords(grammar, subjSurface)))
        {
            var id = System.HashCode.Combine(r.ArticleId, r.SentenceIdx, r.Subj.Surface, r.Verb, r.Obj?.Surface);
            if (!seen.Add(id) || !IsSessionPrivate(r.Provenance) || r.Relation != rel)
            {
                continue;
            }
            var keyMatches = string.Equals(r.Subj.Surface, subjSurface, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.Subj.Key(), subjKey, System.StringComparison.OrdinalIgnoreCase);
            if (!keyMatches)
            {
                continue;
            }
            var rObj = r.Obj?.Surface ?? string.Empty;
            // A private record with the same object is a reinforcement, not a correction, so it
            // never supersedes.
            if (string.Equals(rObj, candObj, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (RankKey(r.Provenance) > candRank)
            {
                return true;
            }
        }
        return false;
    }

    private static IEnumerable<GrammarTriples.Record> SubjectRecords(GrammarTriples.Store grammar, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            yield break;
        }
        var lower = key.Trim().ToLowerInvariant();
        foreach (var r in grammar.Query(lower, null))
        {
            yield return r;
        }
        foreach (var r in grammar.QueryBySurface(lower, null))
        {
            yield return r;
        }
        // The head index makes a bare head such as "ar" find records whose subject is "my ar".
        // That widens every caller's match set.
        foreach (var r in grammar.QueryByHead(lower, null))
        {
            yield return r;
        }
    }
}
