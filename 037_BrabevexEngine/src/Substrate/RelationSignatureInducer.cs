using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Induces a verb's domain/range from the substrate's own admitted triples: the joint
/// coarse types of each verb's subjects and objects in the grammar lessons, tallied and peaked.
/// </summary>
/// <remarks>
/// A pair with <see cref="CoarseType.Unknown"/> on either side still counts toward the modal
/// pair and the support, but not toward the same-typed share that decides reflexivity.
/// </remarks>
public static class RelationSignatureInducer {
    /// <summary>A clean relational surface in the substrate's own data is at least three admitted uses.</summary>
    public const int DefaultMinSupport = 3;

    /// <summary>An induced verb signature. Pure data; <see cref="Domain"/>/<see cref="Range"/> are <see cref="CoarseType.Unknown"/> when the data did not converge.</summary>
    public readonly record struct Signature(
        string Relation,
        CoarseType Domain,
        CoarseType Range,
        double Purity,
        int Support,
        bool Reflexive)
    {
        /// <summary>A signature filters candidates only when both sides converged or the verb is reflexive.</summary>
        public bool Usable => Reflexive || (Domain != CoarseType.Unknown && Range != CoarseType.Unknown && Purity >= 0.5);
    }

    /// <summary>
    /// Every verb with ≥<paramref name="minSupport"/> admitted uses in the grammar lessons,
    /// tallied by domain×range over resolved surfaces, strongest support first. When at least
    /// 0.6 of the uses typed on both sides are same-typed, and those typed uses cover at least
    /// half of all data, the relation is read as reflexive over its best supported type.
    /// </summary>
    public static IReadOnlyList<Signature> Induce(EntityTyper.Context ctx, int minSupport = DefaultMinSupport)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        var anchors = EntityTyper.BuildAnchors(ctx);
        var tallies = new Dictionary<string, Dictionary<(CoarseType, CoarseType), int>>(StringComparer.Ordinal);
        foreach (var rec in ctx.Grammar.Records)
        {
            // Records without an object give no range, so they add nothing, not even support.
            if (rec.Obj is null) continue;
            string key = RelationKey(ctx, rec);
            var pair = (EntityTyper.TypeWith(ctx, anchors, rec.Subj.Surface), EntityTyper.TypeWith(ctx, anchors, rec.Obj.Surface));
            if (!tallies.TryGetValue(key, out var tally)) tallies[key] = tally = new Dictionary<(CoarseType, CoarseType), int>();
            tally[pair] = tally.GetValueOrDefault(pair) + 1;
        }
        var signatures = new List<Signature>(tallies.Count);
        foreach (var (relation, tally) in tallies)
        {
            int total = tally.Values.Sum();
            // Support counts every use of the verb, including pairs left Unknown.
            if (total < minSupport) continue; // one consistent use is a quote; three is a fact about the verb
            signatures.Add(ReadSignature(relation, tally, total));
        }
        // List.Sort is unstable, so verbs with equal support come back in no fixed order.
        signatures.Sort((a, b) => b.Support.CompareTo(a.Support));
        return signatures;
    }

    /// <summary>The induced signature of one verb, matched case-insensitively against the relation keys.</summary>
    public static Signature? SignatureOf(EntityTyper.Context ctx, string relation, int minSupport = DefaultMinSupport)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(relation);
        // Each call re-runs the whole induction over every record; callers needing many verbs
        // should call Induce once.
        foreach (var signature in Induce(ctx, minSupport))
            if (string.Equals(signature.Relation, relation, StringComparison.OrdinalIgnoreCase)) return signature;
        return null;
    }

    /// <summary>True when the proposed role typing does not contradict the induced signature (<see cref="CoarseType.Unknown"/> on either side is "no evidence", not a contradiction).</summary>
    public static bool Admits(Signature sig, CoarseType domain, CoarseType range) => sig.Reflexive
        ? domain == CoarseType.Unknown || range == CoarseType.Unknown || domain == range
        : (domain == CoarseType.Unknown || sig.Domain == CoarseType.Unknown || domain == sig.Domain)
            && (range == CoarseType.Unknown || sig.Range == CoarseType.Unknown || range == sig.Range);

    /// <summary>
    /// Modal pair and reflexive test come from one pass. Example: tally {(P,P):5,(P,L):2,(U,P):3}
    /// gives total 10, resolved 7, diagonal 5; 5/7 ≈ 0.71 ≥ 0.6 and 7 ≥ 5, so reflexive with purity
    /// 5/10 = 0.5.
    /// </summary>
    static Signature ReadSignature(string relation, Dictionary<(CoarseType, CoarseType), int> m, int total)
    {
        // Modal pair: the first maximum in enumeration order wins
        var modal = default((CoarseType, CoarseType));
        int topCount = -1;
        int resolvedTotal = 0, diagonal = 0;
        var domainSupport = new Dictionary<CoarseType, int>();
        foreach (var ((d, rg), c) in m)
        {
            // Strict greater-than keeps the first maximum, so ties go to whichever pair the
            // dictionary enumerates first; the check runs before the Unknown filter, so an Unknown
            // pair can be modal.
            if (c > topCount) { topCount = c; modal = (d, rg); }
            // Pairs with Unknown on either side count toward total and the modal pair only, never
            // toward the same-typed share.
            if (d == CoarseType.Unknown || rg == CoarseType.Unknown) continue;
            resolvedTotal += c;
            if (d != rg) continue;
            diagonal += c;
            domainSupport[d] = domainSupport.GetValueOrDefault(d) + c;
        }
        // Both thresholds must hold: a high same-typed share over a handful of typed uses is not
        // enough when most uses stayed untyped.
        if (resolvedTotal > 0 && (double)diagonal / resolvedTotal >= 0.6 && resolvedTotal >= total * 0.5)
        {
            var reflexDomain = CoarseType.Unknown;
            int reflexTop = -1;
            // Ties between same-typed domains go to the first one enumerated.
            foreach (var (d, c) in domainSupport) if (c > reflexTop) { reflexTop = c; reflexDomain = d; }
            // Purity here divides by the full total, not the typed total, so untyped uses lower
            // it.
            return new Signature(relation, reflexDomain, reflexDomain, (double)diagonal / total, total, Reflexive: true);
        }
        double purity = (double)topCount / total;
        return new Signature(relation, modal.Item1, modal.Item2, purity, total, Reflexive: false);
    }

    /// <summary>The relation's signature key: isA is one key whatever surface carried it, a verbless record keys by its relation kind, and every other verb by its lowercased lemma.</summary>
    internal static string RelationKey(EntityTyper.Context ctx, GrammarTriples.Record rec)
    {
        if (rec.Relation == TripleRelation.IsA) return "isA";
        if (rec.Verb.Length == 0) return rec.Relation.ToString();
        // The lemmatizer is given a vocabulary test; when it returns null the raw verb is used, so
        // the key is never null.
        return (ctx.Language.LemmatizeVerb(rec.Verb, w => ctx.Vocab.TryGetId(w, out _)) ?? rec.Verb).ToLowerInvariant();
    }
}
