using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <param name="Id">Stable identifier (e.g. <c>"academic"</c>). Keys all provenance.</param>
/// <param name="SelectionPredicate">The predicate that drives data-driven roster
/// derivation (<see cref="BraintrustDeriver"/>): a pure function of one record's
/// materialized <see cref="LensSignals"/> that scores how strongly this lens
/// considers that record relevant ENOUGH to attend to — 0/negative = not
/// relevant. Exactly the same attend-up/down semantics as
/// <see cref="BrainstormPersona.Focus"/>, minus the scalar weight: a function,
/// never a hand-curated roster. Because it is a property of the LIBRARY (not of
/// any persona), the deriver scores the subject against THIS pool.</param>
/// <param name="Label">A human-readable label for the lens. When unset,
/// <see cref="DisplayLabel"/> falls back to <see cref="Id"/>; set it for a prettier
/// display name without churning the canonical id keys that pin provenance.</param>
/// <param name="GathersReverseCausal">When <see langword="true"/>, this lens
/// contributes its forward-relation records AND the records whose <c>VerbCausal</c>
/// flag is set but whose verb parsed as the inverse relation. This is a property
/// of the LENS (today only <c>economist</c> sets it, keyed the same way the
/// bespoke per-lens rules were), so the runner filters the pooled diagnostics
/// GENERICALLY instead of special-casing the verb in the facet enumeration.</param>
public sealed record Lens(
    string Id,
    Func<LensSignals, double> SelectionPredicate,
    string? Label = null,
    bool GathersReverseCausal = false)
{
    /// <summary>
    /// The name shown to users — rostered-lens listings, the brainstorm diagnostic
    /// layer, and supporting-fact provenance labels. Falls back to
    /// <see cref="Id"/> when no <see cref="Label"/> is set.
    /// </summary>
    public string DisplayLabel => Label ?? Id;
}

/// <summary>
/// The brainstorm <b>lens library</b>: the first-class, shared set of perspectives,
/// each a pure function over <see cref="LensSignals"/>.
/// A lens reads only the bound substrate, so it is cognition-free and portable; the
/// lenses ported from the Persona fork's Stories.md Session N are the starting library,
/// and parliament personas reference these by name rather than owning private copies.
/// </summary>
public static class LensLibrary
{
    /// <summary>Truth / external validation. Attends to authorities and high-grade objects ("X is true because X says so").</summary>
    public static readonly Lens Academic = new(
        Id: "academic", Label: "Academic", SelectionPredicate: s =>
            (!s.Negated
            && (s.Relation is TripleRelation.AuthoredBy or TripleRelation.ArtworkAuthor
                      || s.FactClass is FactClass.EntityStructural or FactClass.KindStructural))
                ? s.Strength + s.Reliability / 100.0 + (s.FactClass is FactClass.EntityStructural or FactClass.KindStructural ? 1.0 : 0.0)
                  + (s.Relation == TripleRelation.AuthoredBy ? 0.5 : 0.0)
                  + (s.ObjQuality > 0 ? s.ObjQuality / 200.0 : 0.0)
                  + CorroborationBonus(s.SourceDiversity)
                : 0.0);

    /// <summary>Trade / operations. Attends to what something DOES and is used for ("how is X used").</summary>
    public static readonly Lens Practitioner = new(
        Id: "practitioner", Label: "Practitioner", SelectionPredicate: s =>
            s.Relation is TripleRelation.IsUsedFor or TripleRelation.IsCapableOf or TripleRelation.Did
                          && !s.VerbCausal
                ? 1.0 + Math.Max(0, s.ObjQuality) / 100.0
                      + (s.SourceClass == SourceClass.Public ? 0.1 : 0.0)
                      + 0.3 * s.ObjectCentrality
                : 0.0);

    /// <summary>Economics / causality. Attends to what something CAUSES or INCENTIVIZES ("what does X cause").</summary>
    public static readonly Lens Economist = new(
        Id: "economist", Label: "Economist", GathersReverseCausal: true, SelectionPredicate: s =>
            (s.VerbCausal || s.FactClass == FactClass.Causal || s.Subord == SubordKind.Causal || s.IncentiveContent)
            && s.Relation != TripleRelation.DidIntrans
                ? 1.0 + s.Strength
                  + (s.Subord == SubordKind.Causal ? 0.5 : 0.0)
                  + (s.IncentiveContent ? 0.5 : 0.0)
                : 0.0);

    /// <summary>Devil's advocate. Attends to contradictions, denials, and risks ("is it NOT X", "what is the tradeoff").</summary>
    public static readonly Lens Skeptic = new(
        Id: "skeptic", Label: "Skeptic", SelectionPredicate: s =>
            (s.ExplicitDenial || s.ContradictsInSet || s.RiskContent || s.Relation == TripleRelation.Against)
                ? 1.0 + (s.ExplicitDenial ? 1.0 : 0.0)
                      + (s.ContradictsInSet ? 0.5 : 0.0)
                      + (s.RiskContent ? 0.75 : 0.0)
                      + (s.Relation == TripleRelation.Against ? 0.75 : 0.0)
                      + (1.0 - Math.Min(1.0, s.Strength))
                : 0.0);

    /// <summary>Origins / timeline. Attends to dated and temporal/origin-bearing facts ("when was X founded", "since when does X hold").</summary>
    public static readonly Lens Historian = new(
        Id: "historian", Label: "Historian", SelectionPredicate: s =>
            (s.EventYear > 0 || s.Subord == SubordKind.Temporal || s.OriginContent)
                ? 1.0 + (s.Recency > 0 ? 0.1 : 0.0)
                      + (s.EventYear > 0 ? 0.5 : 0.0)
                      + (s.EventMonth > 0 ? 0.1 : 0.0)
                      + (s.EventDay > 0 ? 0.1 : 0.0)
                      + (s.Subord == SubordKind.Temporal ? 0.25 : 0.0)
                      + (s.OriginContent ? 0.3 : 0.0)
                : 0.0);

    // The named bull/bear pair — the two-voices panel: the case FOR and the
    // case AGAINST. Like the other lenses in this library, these are library
    // FUNCTIONS, never hand-curated scalars (principle_engineering:
    // construction over configuration).

    /// <summary>Bull — the case FOR. Attends to positive, well-corroborated facts. Excludes negated records and minority objects.</summary>
    public static readonly Lens Bull = new(
        Id: "bull", Label: "Bull", GathersReverseCausal: false, SelectionPredicate: s =>
            (s.Negated || s.IsMinorityObject) ? 0.0
            : s.Strength + s.Reliability / 100.0 + CorroborationBonus(s.SourceDiversity));

    /// <summary>Bear — the case AGAINST. Attends to denials, in-set contradictions and risks. Strength-primary (the 1.0 base + the `1.0 - Strength` complement term), with an extra weight for risk content and Reliability deliberately NOT added (a trustworthy denial is the objection relocated, not weakened).</summary>
    public static readonly Lens Bear = new(
        Id: "bear", Label: "Bear", SelectionPredicate: s =>
            (s.ExplicitDenial || s.ContradictsInSet || s.RiskContent)
                ? 1.0 + (1.0 - Math.Min(1.0, s.Strength)) + (s.RiskContent ? 0.75 : 0.0)
                : 0.0);

    /// <summary>Statistician. Attends to substrate diagnostics that CARRY A QUANTITY — a record without one is never admitted. It weights on plain presence plus magnitude, and deliberately not on Reliability (the statistician studies magnitudes, not who asserted them) and not on ObjQuality (a physics reference value must never outrank a financial observation).</summary>
    public static readonly Lens Statistician = new(
        Id: "statistician", Label: "Statistician", SelectionPredicate: s =>
            !s.HasQuantity
                ? 0.0
                : 1.0 + s.Strength + (s.EventYear > 0 ? 0.1 : 0.0) + MagnitudeRank(s.Quantity));

    /// <summary>Bonus for each additional corroborating source (beyond the diagnostic's own), capped at three extra sources.</summary>
    static double CorroborationBonus(int sourceDiversity) =>
        Math.Min(Math.Max(sourceDiversity - 1, 0), 3) * 0.25;

    /// <summary>
    /// Logarithmic magnitude-rank for the statistician lens: "because 1e21 > 1e6" → rank by log10 of the type-scoped SI value. This puts trillions ahead of thousands deterministically, regardless of unit label. Capped at a modest boost so it doesn't dominate other priority signals.
    /// </summary>
    private static double MagnitudeRank(Quantity? quantity)
    {
        // A zero or negative SI value has no defined log10, so it earns no magnitude bonus instead
        // of producing NaN or negative infinity.
        if (quantity is null || quantity.SiValue <= 0.0)
        {
            return 0.0;
        }

        // log10(SiValue) clamped to moderate range; scale factor keeps it as a tiebreaker, not a takeover.
        double rank = 0.05 * Math.Log10(quantity.SiValue);
        // 0.05 per decade of magnitude: 1e6 gives 0.30, and 1e9 and above reach the 0.45 cap.
        // Values under 1 have a negative log and clamp to 0.
        return Math.Clamp(rank, 0.0, 0.45);
    }

    /// <summary>All lenses, in no priority order (ROADMAP.md principle 1 forbids an ordering rank that would tune which perspective sees first).</summary>
    public static readonly IReadOnlyList<Lens> All =
    [
        Academic, Practitioner, Economist, Skeptic, Historian,
        Bull, Bear,
        Statistician
    ];

    /// <summary>
    /// Look up a lens by its Id. Case-insensitive (library lens ids
    /// like <c>"academic"</c> are conventionally lowercase, and the CLI
    /// <c>--braintrust=</c> flag inherits the lookup).
    /// </summary>
    public static Lens? ById(string id)
    {
        // A linear scan over the small fixed library; the first case-insensitive match wins, and a
        // null id simply matches nothing.
        foreach (Lens l in All)
        {
            if (string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase)) return l;
        }
        return null;
    }

    /// <summary>
    /// Resolve a rostered braintrust to its lens definitions, in roster order.
    /// Unknown ids are skipped (already flagged by
    /// <see cref="BrainstormMetrics.ParseNames"/> when the flag was parsed).
    /// </summary>
    public static IReadOnlyList<Lens> Resolve(Braintrust braintrust)
    {
        ArgumentNullException.ThrowIfNull(braintrust);
        var resolved = new List<Lens>(braintrust.LensIds.Count);
        foreach (string id in braintrust.LensIds)
        {
            // Unknown ids are dropped rather than raising an error, so an entirely unknown roster
            // resolves to an empty list.
            Lens? lens = ById(id);
            if (lens is not null)
            {
                resolved.Add(lens);
            }
        }
        return resolved;
    }
}
