namespace Brabevex.Engine.Reason.Brainstorm;

// MERGE + CONTRADICT. Converge every advisor's settled findings into one view without COLLAPSING
// the dissent: foreground what the panel agrees on, and surface where it disagrees as named contradictions
// (the stronger-supported record is named, but the peer is kept so the disagreement is SHOWN — surface
// tension, don't average). Pure and deterministic, no I/O.

using System.Text;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>A direct conflict: two settled records that can't both hold (same subject+object asserted ⟷ denied, or distinct objects on a functional slot).</summary>
public sealed record Contradiction(Record A, Record B, Record Stronger);

/// <summary>The merged panel view — converged agreements + surfaced disagreements + explicit gaps.</summary>
public sealed record BrainstormBriefing(string Subject, string BraintrustName,
    IReadOnlyList<Record> Agreements, IReadOnlyList<Contradiction> Contradictions, IReadOnlyList<PerspectiveGap> Gaps);

public static class BrainstormMerge
{
    /// <summary>Fold diagnose's advisor signals into the merged briefing (no LLM). Agreements = settled facts nothing contradicts; Contradictions = detected direct conflicts; Gaps = the "I didn't look / found nothing" readback.</summary>
    public static BrainstormBriefing Merge(BrainstormContext ctx, BrainstormSelection selection, int maxAgreements = 6, int maxContradictions = 4)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(selection);
        var records = BrainstormDiagnostics.Gather(ctx, selection.Subject);
        var sigs = LensSignals.MaterializeAll(ctx, records);                       // parallel to records (same order)
        var strength = new Dictionary<Record, double>();
        // This relies on MaterializeAll returning one signal per record in the same order; a
        // shorter list would throw here. Duplicate records keep the last signal's strength.
        for (int i = 0; i < records.Count; i++) strength[records[i]] = sigs[i].Strength;
        // Records a lens flags as contradicting within the set become functional-conflict candidates;
        // the IsA/NotIsA pair is left to the direct-reversal pass.
        var contradictMask = new HashSet<Record>();
        for (int i = 0; i < records.Count; i++)
        {
            bool direct = sigs[i].ContradictsInSet;
            // IsA/NotIsA records are taken out of the functional-conflict set so that a reversal
            // is reported only once, by the direct-reversal pass.
            if (direct && records[i].Relation is (TripleRelation.IsA or TripleRelation.NotIsA)) direct = false;
            if (direct) contradictMask.Add(records[i]);
        }
        var contradictions = DetectContradictions(records, strength, contradictMask, maxContradictions);
        var conflicted = new HashSet<Record>();
        foreach (var c in contradictions) { conflicted.Add(c.A); conflicted.Add(c.B); }
        var agreements = Agreements(selection, strength, conflicted, maxAgreements);
        var gaps = Gaps(selection);
        return new BrainstormBriefing(selection.Subject, selection.BraintrustName, agreements, contradictions, gaps);
    }

    // AGREEMENTS: records (non-NotIsA, not implicated in any conflict) seen by ≥1 advisor, ranked by how many advisors hold them (support) then
    // strength — the "what we all agree on" list.
    private static IReadOnlyList<Record> Agreements(BrainstormSelection selection, IReadOnlyDictionary<Record, double> strength, HashSet<Record> contradicted, int max)
    {
        var support = new Dictionary<Record, int>();
        var ordered = new List<Record>();
        foreach (var p in selection.Perspectives)
            foreach (var f in p.Facts)
            {
                // NotIsA facts never count as agreements, and neither does any record already used
                // in a contradiction, so nothing is listed as both agreed and disputed.
                if (f.Relation == TripleRelation.NotIsA || contradicted.Contains(f)) continue;
                // Support counts the perspectives that carry the same record, so a fact held by 3
                // of 4 advisors ranks above one held by 1. A record repeated within one
                // perspective counts once per occurrence.
                if (!support.TryGetValue(f, out var s)) { ordered.Add(f); s = 0; }
                support[f] = s + 1;
            }
        // Ties on support fall back to strength, highest first; records missing from the strength
        // map count as 0. Order among full ties follows List.Sort, which is not stable.
        ordered.Sort((a, b) => { var ds = support[b].CompareTo(support[a]); if (ds != 0) return ds; strength.TryGetValue(a, out var sa); strength.TryGetValue(b, out var sb); return sb.CompareTo(sa); });
        return ordered.Count <= max ? ordered : ordered.GetRange(0, max);
    }

    // CONTRADICTIONS: (1) direct reversal — same (subject,object), one asserts IsA ⟷ another denies NotIsA (X/¬X); (2) functional conflict — same (subject, relation, verb), distinct objects (e.g. usesFramework "D365" ⟷ ∅).
    private static IReadOnlyList<Contradiction> DetectContradictions(IReadOnlyList<Record> records, IReadOnlyDictionary<Record, double> strength, HashSet<Record> functionalConflict, int max)
    {
        var found = new List<Contradiction>();
        var positive = new Dictionary<string, Record>(StringComparer.Ordinal);               // asserting forms, keyed by subj|obj
        foreach (var r in records) if (r.Relation == TripleRelation.IsA)
        {
            var k = SubjObj(r);
            // Only the strongest IsA per subject|object key survives, so each reversal pairs the
            // denial with the best-supported assertion. On a strength tie the earliest record is
            // kept.
            if (!positive.TryGetValue(k, out var cur) || Str(strength, r) > Str(strength, cur)) positive[k] = r;
        }
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in records) if (n.Relation == TripleRelation.NotIsA)
        {
            var k = SubjObj(n);
            // Adding to the emitted set stops several NotIsA records on one key from producing
            // several contradictions against the same assertion.
            if (positive.TryGetValue(k, out var p) && emitted.Add(k))
            {
                // On equal strength the asserting record is named stronger.
                var stronger = Str(strength, p) >= Str(strength, n) ? p : n;
                found.Add(new Contradiction(p, n, stronger));
                // Direct reversals fill the cap first, so with max 4 and four reversals no
                // functional conflict is examined.
                if (found.Count >= max) return found;
            }
        }
        var functional = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
        foreach (var r in records) if (functionalConflict.Contains(r))
        {
            var k = Slot(r);
            if (!functional.TryGetValue(k, out var list)) { list = new List<Record>(); functional[k] = list; }
            list.Add(r);
        }
        // Slots are visited in dictionary enumeration order, so which slots survive the cap rests
        // on that order, not on strength.
        foreach (var (_, list) in functional)
        {
            // Objects are compared case-insensitively and a missing object counts as "∅", so
            // "D365" and "d365" don't conflict, but "D365" and no object do.
            var distinct = DistinctByObject(list);
            if (distinct.Count < 2) continue;
            distinct.Sort((a, b) => Str(strength, b).CompareTo(Str(strength, a)));
            // Only the top two distinct objects become a contradiction; a third competing value on
            // the same slot is dropped.
            found.Add(new Contradiction(distinct[0], distinct[1], distinct[0]));
            if (found.Count >= max) return found;
        }
        return found;
    }

    private static List<Record> DistinctByObject(List<Record> list)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var outp = new List<Record>();
        foreach (var r in list)
        {
            var o = r.Obj?.Surface.ToLowerInvariant() ?? "∅";
            if (seen.Add(o)) outp.Add(r);
        }
        return outp;
    }

    // GAPS: one PerspectiveGap per advisor with nothing settled — LookedFoundNothing when research ran but found nothing, DidntLook otherwise.
    private static IReadOnlyList<PerspectiveGap> Gaps(BrainstormSelection selection)
    {
        var gaps = new List<PerspectiveGap>();
        foreach (var p in selection.Perspectives)
            if (p.Facts.Count == 0)
            {
                // A perspective with facts never produces a gap, even if its research didn't run.
                // Research that is null or not ran both give DidntLook.
                if (p.Research is { Ran: true }) gaps.Add(new PerspectiveGap(p.Label, GapKind.LookedFoundNothing, $"The {p.Label.ToLowerInvariant()} looked and found nothing to add."));
                else gaps.Add(new PerspectiveGap(p.Label, GapKind.DidntLook, $"The {p.Label.ToLowerInvariant()} had too little to go on."));
            }
        return gaps;
    }

    private static double Str(IReadOnlyDictionary<Record, double> s, Record r) => s.TryGetValue(r, out var v) ? v : 0.0;
    /// <summary>
    /// Keys are lowercased with the invariant culture so that case differences between advisors
    /// still match. A missing object collapses to "∅".
    /// </summary>
    private static string SubjObj(Record r) => r.Subj.Surface.ToLowerInvariant() + "|" + (r.Obj?.Surface.ToLowerInvariant() ?? "∅");
    /// <summary>
    /// The slot leaves out the object, so distinct objects under the same subject, relation and
    /// verb fall into one bucket, which is what a functional conflict needs.
    /// </summary>
    private static string Slot(Record r) => r.Subj.Surface.ToLowerInvariant() + "|" + r.Relation.ToString() + "|" + r.Verb.ToLowerInvariant();

    /// <summary>Render the briefing as plain text: agreements, disagreements, gaps.</summary>
    public static string RenderBriefing(BrainstormBriefing b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var sb = new StringBuilder();
        sb.Append("Brainstorm on \"").Append(b.Subject).Append("\" — ").Append(b.BraintrustName).Append(" panel\n");
        sb.Append("\nWhat the advisors agree on\n");
        // Every section prints a placeholder line when empty, so all three headings always appear.
        if (b.Agreements.Count == 0) sb.Append("   (not enough settled to foreground)\n");
        foreach (var f in b.Agreements) sb.Append("   • ").Append(BrainstormOrchestrator.SubjectClause(b.Subject, f)).Append('\n');
        sb.Append("\nWhere they disagree\n");
        if (b.Contradictions.Count == 0) sb.Append("   (no direct conflicts surfaced)\n");
        foreach (var c in b.Contradictions)
            sb.Append("   • ").Append(b.Subject).Append(' ').Append(BrainstormOrchestrator.FactClause(c.A))
              .Append("  —  but also ").Append(BrainstormOrchestrator.FactClause(c.B)).Append("  (better supported: ").Append(BrainstormOrchestrator.FactClause(c.Stronger)).Append(")\n");
        sb.Append("\nWhat I couldn't pin down\n");
        if (b.Gaps.Count == 0) sb.Append("   (every advisor had something to contribute)\n");
        foreach (var g in b.Gaps) sb.Append("   • ").Append(g.Message).Append('\n');
        return sb.ToString();
    }
}
