using System.Globalization;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// A typed representation of a situation: entities, roles, numeric quantities, measures,
/// relations, events, sequences, comparisons, contingencies, premises and, crucially, named
/// <i>unknowns</i> and their required-premise state.
///
/// STORY #7799 — this is the SituationModel foundation. <see cref="StructuredProblemReasoner"/>
/// currently builds a typed situation privately and lowers it straight to a solver term; the future
/// quantitative expression/unknown/premise/goal/premise-need branches (stories 7800–7814, 7846–7850)
/// want to build on an explicit model. This type is that model, and the invariants stated below are
/// the contract those stories rely on.
///
/// STORY #7801 — ENTITY ROLE BINDING. An <see cref="SituationEntity"/> may carry a structured
/// <see cref="SituationEntity.Role"/>, and a stock-like entity ties its sibling quantity with no
/// parenthetical hint at all: <c>A library has 9 shelves with 15 books on each shelf.</c> binds the
/// library as a place (agentive role, not countable) and <c>15 books</c> as a measure of the shelf, so
/// just two shelves are needed — the library itself is never a countable stock.
/// <see cref="PricedPurchasableUnknown"/> reads <see cref="SituationEntity.IsAgent"/> /
/// <see cref="SituationEntity.IsStock"/> off this model, and
/// <see cref="StructuredProblemReasoner.TryQuantityAggregateUnknown"/> reads the countability bit
/// (<c>IsNDAggregate</c>) the framing promotes onto the quantity.
///
/// INVARIANTS (enforced where the extractor feeds them, stated here because 7799/7801 depend on them):
///   * A <b>goal quantity</b> the prompt supplies must never become a missing premise —
///     <see cref="MissingRequiredPremises"/> excludes it.
///   * A prompt-derived <b>expected goal</b> (e.g. a price gap minus a paid amount) must never be pushed
///     into the authored method's premise text — it is supplied only through a named goal unknown.
///   * A sibling quantity stated <b>per location</b> (<c>15 books on each shelf</c>) must never be
///     consumed as the count of the agentive entity whose name it repeats — the agentive binder owns it.
///   * An <b>expression unknown</b> must be distinguishable from a <b>premise unknown</b>
///     (<c>GoalIsGap</c> vs <c>GoalIsPriorState</c>).
///   * An <b>aggregate total</b> quantity must be preserved as a known total, not used as a premise.
///   * A <b>required missing premise</b> must survive a correct-direction ask-back.
/// </summary>
public sealed class SituationModel
{
    private readonly List<SituationEntity> _entities = new();
    private readonly List<SituationQuantity> _quantities = new();
    private readonly List<SituationUnknown> _unknowns = new();
    private readonly List<SituationRelation> _relations = new();
    private readonly List<IReadOnlyList<SituationRelation>> _relationReadings = new();
    private readonly List<int> _aggregateTotals = new();
    private readonly List<string> _givens = new();
    private readonly List<Premise> _premises = new();

    public SituationModel(string? sourcePrompt = null, Vocab.Vocab? vocab = null)
    {
        SourcePrompt = sourcePrompt ?? string.Empty;
        _vocab = vocab;
    }

    /// <summary>The prompt this model was built from, kept verbatim for trace/debugging.</summary>
    public string SourcePrompt { get; }

    private readonly Vocab.Vocab? _vocab;

    /// <summary>The closed-vocabulary service quantities are annotated through.</summary>
    internal Vocab.Vocab? Vocab => _vocab;

    public IReadOnlyList<SituationEntity> Entities => _entities;

    public IReadOnlyList<SituationQuantity> Quantities => _quantities;

    public IReadOnlyList<SituationUnknown> Unknowns => _unknowns;

    public IReadOnlyList<SituationRelation> Relations => _relations;

    /// <summary>
    /// Competing alternatives for a GROUND-STATE relation whose subject is genuinely ambiguous
    /// (a prime-number factor <c>&lt;half&gt;</c> is the orientation-dependent role of either
    /// operand). Each group is exactly one sentence's decision among its <i>mutually exclusive</i>
    /// readings; <see cref="Relations"/> holds each group's FIRST reading only for the consistent
    /// single-relation consumers, and <see cref="GroundReading"/> next to it for the reading in force.
    /// A later sentence may legitimately ADD a GOAL — "How many marbles do they have left?" — so the
    /// mutual exclusion is not whole-model uniqueness, it is the decision test the solver owns
    /// (<see cref="Premise.MayCoexistWith"/>).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SituationRelation>> RelationReadings => _relationReadings;

    public IReadOnlyList<int> AggregateTotals => _aggregateTotals;

    public IReadOnlyList<string> Givens => _givens;

    public IReadOnlyList<Premise> Premises => _premises;

    /// <summary>Premises a plan/answer has not been able to ground yet — see <see cref="PremiseStatus.RequiredMissing"/>.</summary>
    public IReadOnlyList<Premise> MissingRequiredPremises
    {
        get
        {
            // The list is allocated lazily, so the common case of no missing premise costs no
            // allocation.
            List<Premise>? missing = null;
            foreach (var p in _premises)
            {
                if (p.Status != PremiseStatus.RequiredMissing)
                {
                    continue;
                }

                (missing ??= new List<Premise>()).Add(p);
            }

            // Returns a fresh list on every read, or the shared empty array when nothing is
            // missing, so callers must not cast the result and mutate it.
            return missing ?? (IReadOnlyList<Premise>)Array.Empty<Premise>();
        }
    }

    /// <summary>
    /// True when at least one required premise is still ungrounded. Per the invariant above this is
    /// never driven by a goal quantity — a goal is supplied by the question, not by the prompt, so
    /// <see cref="AddQuantity"/> never manufactures a <see cref="PremiseStatus.RequiredMissing"/> one.
    /// </summary>
    public bool HasMissingRequiredPremises
    {
        get
        {
            foreach (var p in _premises)
            {
                // This scans the same premises as MissingRequiredPremises but stops at the first
                // hit and never allocates.
                if (p.Status == PremiseStatus.RequiredMissing)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>True once nothing at all has been recorded.</summary>
    public bool IsEmpty => _entities.Count == 0 && _quantities.Count == 0 && _unknowns.Count == 0
        && _givens.Count == 0 && _premises.Count == 0;

    /// <summary>
    /// Records an entity (a person, animal, object …) and, because naming something usually
    /// presupposes it exists, a <see cref="PremiseStatus.Given"/> premise. Pass
    /// <c>asGivenPremise: false</c> when the bare noun is only a quantity's bound entity (e.g. the
    /// <c>penny</c> in <c>5 pennies</c>) and not itself a thing the story establishes.
    /// </summary>
    /// <param name="name">The entity's head noun (singular or plural). Trimmed; must be non-blank.</param>
    /// <param name="role">An optional structured role such as <c>agent</c> or <c>unit</c>.</param>
    /// <param name="asGivenPremise">
    /// When true (the default) a <see cref="PremiseStatus.Given"/> premise is recorded alongside the
    /// entity. Set false for entities that only name a quantity's bound group (e.g. ducks brought home).
    /// </param>
    public SituationEntity AddEntity(string name, string? role = null, bool asGivenPremise = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var trimmedName = name.Trim();
        var (features, kindBucket) = QuantityAttribution.AttributeEntity(trimmedName, null);
        // Promotion applies only to non-persons, so a person named with role "agent" keeps its
        // lexicon features unchanged.
        if (string.Equals(role, "agent", StringComparison.OrdinalIgnoreCase) &&
            (features & LexFeature.KindPerson) == 0)
        {
            // STORY #7801 — an explicitly agentive role promotes a place/thing (a library, hospital,
            // museum) to an agent, overriding its lexicon kind so it can HOLD stock but never counts as
            // the agent stock is distributed among. The bucket follows: a person is "person", not "thing".
            features |= LexFeature.AgentRole;
            // Only fills a missing bucket: a lexicon bucket that is already set, such as "thing",
            // is kept, and IsAgent still holds through the AgentRole feature.
            kindBucket ??= "person";
        }

        var entity = new SituationEntity(trimmedName, role?.Trim(), features, kindBucket);
        _entities.Add(entity);

        if (asGivenPremise)
        {
            var text = entity.Role is null
                ? $"entity: {entity.Name}"
                : $"entity: {entity.Name} ({entity.Role})";
            // The premise source repeats the trimmed name, so two entities of one name produce
            // identical source strings.
            AddPremise(text, PremiseStatus.Given, source: $"situation-entity:{entity.Name}");
        }

        return entity;
    }

    /// <summary>
    /// Records a numeric quantity — the value itself, the unit or role it counts (<c>pennies</c>,
    /// <c>minutes</c>, …, or a full compound <c>"eggs laid daily"</c>), and what it modifies — plus a
    /// <see cref="PremiseStatus.Given"/> premise when the quantity is something the prompt establishes.
    /// </summary>
    /// <param name="value">The quantity's numeric value; must be finite.</param>
    /// <param name="unitOrRole">
    /// What is counted — a bare unit (<c>pennies</c>, <c>folks</c>, <c>eggs</c>, <c>hours</c>), a
    /// role-title / full compound (<c>"days weekday"</c>, <c>"eggs laid daily"</c>), or null for an
    /// intrinsic magnitude (<c>2^3</c>, <c>3/4 of</c>) that has no external count to name. The head
    /// noun (first whitespace-delimited token) is upserted by <see cref="BoundEntityName"/> so every
    /// quantity always resolves to a bound entity in the model. The <see cref="QuantityAttribution"/>
    /// service classifies the entity and the unit separately
    /// (<see cref="SituationEntity.Features"/> / <see cref="SituationQuantity.Features"/>).
    /// </param>
    /// <param name="surface">Optional surface form for the quantity (e.g. the raw digit string).</param>
    /// <param name="asGivenPremise">Whether to record a Given premise for this quantity.</param>
    /// <param name="isPerEach">
    /// True when this quantity is a per-bound-entity modifier (<c>"5 apples each2"</c> marks the
    /// entity <c>bill</c> as the quantity's per-unit role: <c>5 * bill_count</c>).
    /// </param>
    /// <param name="perUnitRole">
    /// The per-unit role name for a per-each quantity (e.g. <c>"bill"</c> for <c>"5 apples each bill"</c>).
    /// Null when <paramref name="isPerEach"/> is false.
    /// </param>
    /// <param name="isReduction">
    /// True when this quantity is a removal or subtraction — ate, lost, gave away, used. Lets
    /// the phrase/aggregate lowerers prefer a reducing quantity as the operand for the measure
    /// required by the goal (distinguishes "remaining" from "original" in remainder problems).
    /// </param>
    /// <param name="isPercent">
    /// True when this quantity is a percentage fraction (value 0–100).
    /// </param>
    /// <param name="isAggregate">
    /// True when this quantity states a conserved TOTAL — "x altogether", "in all",
    /// "how many in all", "sum", "difference", "product", "quotient", "remainder". A total is the
    /// problem's quantity: a goal ask about the total, an operand of a binary, or the accumulation
    /// base — never a premise grounded by filling an unknown, never counted as an additional fill.
    /// </param>
    /// <param name="compareSubject">
    /// For a comparative quantity ("greater than marbly", "more than marbly"), the subject head noun
    /// ("a", "anna"). Null for non-comparative quantities.
    /// </param>
    /// <param name="compareObject">
    /// For a comparative quantity, the object head noun against which the comparison is made
    /// ("marbly", "a"). Null for non-comparative quantities.
    /// </param>
    /// <param name="compareDir">
    /// +1 ("greater than"/"more than"/"taller than"), -1 ("less than"/"fewer than"/"shorter than"), 0 none.
    /// </param>
    /// <param name="refEntity">
    /// When non-null, this quantity's count NAMES the entity it counts — e.g. a bare
    /// <c>6 r</c> denominator of <c>3/4 of 16 r</c> IS entity r (<c>6 r</c> ≡ r = 6). A
    /// slot fill for that unknown is a premise, never an aggregate carrier; lives on the
    /// model (not the premise text) because nothing re-detects a count from a lowered
    /// premise string once it has been enriched with an inline title.
    /// </param>
    /// <param name="sentenceIndex">
    /// Index of the 1-based sentence this quantity came from in the sentence-split prompt,
    /// or -1 when it was not extracted from the prompt text (a goal, a doubling, a formula
    /// special form). Lets a per-period rate calibrate off a later sentence's per-bill price.
    /// </param>
    /// <param name="isAttributive">
    /// True when this quantity's count modifies a VALUE rather than carrying a pool — "<c>a
    /// greater</c> number". It cannot anchor the sentence it stands in, so each
    /// pre/post-sentence consumer ignores it by construction, on every sentence.
    /// </param>
    /// <param name="isPositional">
    /// True when this quantity is an ORDINAL POSITION, not a count — "<c>the sixth</c> of
    /// those". Ordinals share the count-word table with cardinals, so without this bit an
    /// ordinal anchors a fractional slot as if it were the pool.
    /// </param>
    public SituationQuantity AddQuantity(double value, string? unitOrRole = null, string? surface = null,
        bool asGivenPremise = true, bool isPerEach = false, string? perUnitRole = null,
        bool isReduction = false, bool isPercent = false, bool isAggregate = false,
        string? compareSubject = null, string? compareObject = null, int compareDir = 0,
        string? refEntity = null, int sentenceIndex = -1,
        bool isAttributive = false, bool isPositional = false,
        string? perPeriod = null, string? dimensionAxis = null,
        bool isAdditive = false,
        bool chargeOnTotal = false,
        bool isRemainderState = false,
        bool isRelationalScale = false)
    {
        // NaN and infinities are rejected before anything is recorded, so a failed call leaves the
        // model unchanged.
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "Quantity value must be finite.");
        }

        // A blank unit becomes null, which marks an intrinsic magnitude with no bound entity and
        // no entity upsert.
        var trimmedUnit = string.IsNullOrWhiteSpace(unitOrRole) ? (string?)null : unitOrRole.Trim();
        var trimmedSurface = string.IsNullOrWhiteSpace(surface) ? (string?)null : surface.Trim();
        var (features, kindBucket) = QuantityAttribution.Attribute(trimmedUnit, trimmedSurface, _vocab);

        // Bind the head noun so the named entity actually enters the model. An intrinsic quantity
        // ("2^3", "3/4 of") has no count, so there is no head, no entity, no binding.
        string? boundEntity = null;
        if (trimmedUnit is not null)
        {
            // The unit is known non-blank here, so the split always yields at least one token;
            // "eggs laid daily" binds "eggs".
            var head = trimmedUnit.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            foreach (var entity in _entities)
            {
                // Reuse the spelling already recorded for a matching entity so two casings of one
                // noun bind to the same name; the first match in insertion order wins.
                if (string.Equals(entity.Name, head, StringComparison.OrdinalIgnoreCase)) { boundEntity = entity.Name; break; }
            }
            // With no recorded entity of that head the bare head is bound anyway, so a quantity
            // always names an entity even when AddEntity was never called for it.
            boundEntity ??= head;
        }

        var quantity = new SituationQuantity(
            Value: value,
            UnitOrRole: trimmedUnit,
            Surface: trimmedSurface,
            Features: features,
            KindBucket: kindBucket,
            BoundEntity: boundEntity,
            IsPerEach: isPerEach,
            PerUnitRole: string.IsNullOrWhiteSpace(perUnitRole) ? null : perUnitRole.Trim().ToLowerInvariant(),
            IsReduction: isReduction,
            IsPercent: isPercent,
            IsAggregate: isAggregate,
            CompareSubject: string.IsNullOrWhiteSpace(compareSubject) ? null : compareSubject.Trim().ToLowerInvariant(),
            CompareObject: string.IsNullOrWhiteSpace(compareObject) ? null : compareObject.Trim().ToLowerInvariant(),
            CompareDir: compareDir,
            RefEntity: string.IsNullOrWhiteSpace(refEntity) ? null : refEntity.Trim().ToLowerInvariant(),
            SentenceIndex: sentenceIndex,
            IsAttributive: isAttributive,
            IsPositional: isPositional,
            PerPeriod: string.IsNullOrWhiteSpace(perPeriod) ? null : perPeriod.Trim().ToLowerInvariant(),
            DimensionAxis: string.IsNullOrWhiteSpace(dimensionAxis) ? null : dimensionAxis.Trim().ToLowerInvariant(),
            IsAdditive: isAdditive,
            ChargeOnTotal: chargeOnTotal,
            IsRemainderState: isRemainderState,
            IsRelationalScale: isRelationalScale);
        _quantities.Add(quantity);
        if (asGivenPremise)
        {
            // The invariant culture keeps the premise text stable across locales: 2.5 pennies is
            // always "quantity: 2.5 pennies", never "2,5".
            var text = quantity.UnitOrRole is null
                ? quantity.Value.ToString(CultureInfo.InvariantCulture)
                : quantity.Value.ToString(CultureInfo.InvariantCulture) + " " + quantity.UnitOrRole;
            // The source carries only the value, so two quantities of the same value share one
            // source string.
            AddPremise("quantity: " + text, PremiseStatus.Given, source: $"situation-quantity:{quantity.Value.ToString(CultureInfo.InvariantCulture)}");
        }

        return quantity;
    }

    /// <summary>Records an explicit premise with a caller-chosen <paramref name="status"/>.</summary>
    public Premise AddPremise(string text, PremiseStatus status, string? source = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        // A blank source is stored as null, so callers may pass an empty string in place of null.
        var premise = new Premise(text.Trim(), status, string.IsNullOrWhiteSpace(source) ? null : source.Trim());
        _premises.Add(premise);
        return premise;
    }

    /// <summary>
    /// Records a premise that exists in theory but was not stated and could not be inferred — the
    /// counterpart to a premise <i>infer</i> (which adds an <see cref="PremiseStatus.Assumed"/> fact
    /// when the prompt implies it) and a premise <i>ask</i> (which solicits an unknown value). Kept
    /// separate from <see cref="UngroundedPremise"/> so a diagnostic can say precisely which step
    /// failed: "missing related fact" (this) versus "missing final quantity fill" (an unknown with no
    /// grounding slot).
    /// </summary>
    public Premise AddRequiredMissing(string text, string? source = null)
        => AddPremise(text, PremiseStatus.RequiredMissing, source);

    /// <summary>
    /// Records an unknown to solve for. <paramref name="goalMeasure"/> distinguishes
    /// "how many seconds" (Duration, scales with the time each action takes) from
    /// "how many steps" (Count, invariant to action duration).
    /// </summary>
    public SituationUnknown AddUnknown(string description, string? slotName = null,
        MathMeasureKind goalMeasure = MathMeasureKind.Unspecified, bool goalIsPriorState = false,
        bool goalIsAggregate = false, string? goalPeriod = null, bool goalIsAverage = false,
        string? goalUnit = null, string? goalUnitOf = null, bool goalUnitIsCollective = false,
        bool goalIsPerUnit = false, string? goalSubKind = null, string? goalHeadKind = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        var unknown = new SituationUnknown(
            Description: description.Trim(),
            SlotName: string.IsNullOrWhiteSpace(slotName) ? null : slotName.Trim(),
            GoalMeasure: goalMeasure,
            GoalIsPriorState: goalIsPriorState,
            GoalIsAggregate: goalIsAggregate,
            GoalPeriod: string.IsNullOrWhiteSpace(goalPeriod) ? null : goalPeriod.Trim().ToLowerInvariant(),
            GoalIsAverage: goalIsAverage,
            GoalUnit: string.IsNullOrWhiteSpace(goalUnit) ? null : goalUnit.Trim().ToLowerInvariant(),
            GoalUnitOf: string.IsNullOrWhiteSpace(goalUnitOf) ? null : goalUnitOf.Trim().ToLowerInvariant(),
            GoalUnitIsCollective: goalUnitIsCollective,
            GoalIsPerUnit: goalIsPerUnit,
            GoalSubKind: string.IsNullOrWhiteSpace(goalSubKind) ? null : goalSubKind.Trim().ToLowerInvariant(),
            GoalHeadKind: string.IsNullOrWhiteSpace(goalHeadKind) ? null : goalHeadKind.Trim().ToLowerInvariant());
        _unknowns.Add(unknown);
        return unknown;
    }

    /// <summary>
    /// Marks an unknown as requesting an aggregate total rather than a per-unit rate. Used when
    /// a whole-prompt trigger (e.g. "how much will it cost for 2 hours") determines that the
    /// question asks for the product of a rate and a duration, not the rate itself.
    /// </summary>
    public void PromoteUnknownToAggregate(int index)
    {
        // Out-of-range indexes are ignored silently here and in every index-based setter below, so
        // a caller gets no signal that nothing changed.
        if (index < 0 || index >= _unknowns.Count)
        {
            return;
        }

        // Records are replaced with a with-copy rather than edited, so a reference taken before
        // this call still shows the old flags.
        _unknowns[index] = _unknowns[index] with { GoalIsAggregate = true };
    }

    /// <summary>
    /// Flags the quantity at <paramref name="index"/> as an ordinal position (the <c>sixth</c>
    /// of <c>one-sixth of the pool</c>). Its number is a Tally POSITION, never a count, so every
    /// count consumer ignores it and a fractional unknown can name it as its pool instead.
    /// </summary>
    public void MarkQuantityPositional(int index)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { IsPositional = true };
    }

    /// <summary>
    /// Sets a magnitude's period ratio to its host premise's period — <paramref name="factor"/> is
    /// the host period expressed in THIS magnitude's period (0.04 for a per-minute rate on a
    /// per-hour premise). The reducer rescales a numeric period metric by it so a premise and an
    /// unknown stated over DIFFERENT clocks are still compared. No-op when the inputs are
    /// implausible: a non-finite or negative factor can only be a mis-stated period.
    /// </summary>
    public void SetQuantityPeriodScale(int index, double factor)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        // Zero is accepted here, unlike the unit, chain, collective and canonical factors, which
        // all need a strictly positive value.
        if (!double.IsFinite(factor) || factor < 0d)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { PeriodScaleToGoal = factor };
    }

    /// <summary>
    /// Gives a scalar magnitude a bound metric unit (<see cref="SituationQuantity.UnitScaleToSibling"/>)
    /// so the reducer can compare it against a differently-shaped magnitude — a rate, which carries its
    /// own (count, period) metric. No-op on a non-finite or non-positive factor, which can only be a
    /// mis-stated unit.
    /// </summary>
    public void SetQuantityUnitScale(int index, double factor)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (!double.IsFinite(factor) || factor <= 0d)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { UnitScaleToSibling = factor };
    }

    /// <summary>
    /// Composes a RELATIONAL chain factor onto a magnitude's EXACT per-period count
    /// (<see cref="SituationQuantity.ChainPeriod"/> / <see cref="SituationQuantity.ChainPeriodScale"/>).
    /// Unlike <see cref="SetQuantityPeriodScale"/> — a magnitude's own clock over ONE host period,
    /// written when the two are a multi-word equivalence ("half an hour") — this carries the actual
    /// count per a NAMED period over an entity UNRELATED to the sibling's named state: <c>2 ounces
    /// per shampoo in Violet's hair</c>, with the sibling's period opaque to the language ("at first").
    /// <paramref name="period"/> names the source's own clock; the factor is already expressed toward
    /// the sibling's OPAQUE source period (its natural magnitude when none is named) — which only the
    /// governing unit can convert (<c>SolverExpressionPlan.NormalizeQuantity</c>). Repeated calls RESET
    /// the chain, so only the two-period body count composes. No-op on an unusable period or a
    /// non-finite/non-positive factor, which can only be a mis-stated period.
    /// </summary>
    public void SetQuantityChainScale(int index, string period, double factor)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(period))
        {
            return;
        }

        if (!double.IsFinite(factor) || factor <= 0d)
        {
            return;
        }

        // Both chain fields are overwritten together, so a second call replaces the earlier period
        // and factor instead of composing with them.
        _quantities[index] = _quantities[index] with { ChainPeriod = period.Trim().ToLowerInvariant(), ChainPeriodScale = factor };
    }

    /// <summary>
    /// Records the FRACTIONAL POPULATION of a fractional magnitude's denominator
    /// (<see cref="SituationQuantity.DenCollectiveCount"/>) — "two friends have each earned a
    /// TQuarters of the wages" states <c>earned = 2 * (wages / 4)</c>: the earnings are each
    /// friend's share, so their collective share is <c>2 * TQuarters</c>, not the unqualified
    /// pool. Called on the denominator magnitude (<c>1/4 of the wages</c>); the solver lowering
    /// then scales the denominator by the count. No-op on a non-positive/non-finite count, which
    /// can only be a mis-stated count.
    /// </summary>
    public void SetQuantityDenCollective(int index, double count)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (!double.IsFinite(count) || count <= 0d)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { DenCollectiveCount = count };
    }

    /// <summary>
    /// Rehomes a per-period RATE's units (<see cref="SituationQuantity.UnitOrRole"/> numerator /
    /// <see cref="SituationQuantity.PerPeriod"/> denominator) — "Paula uses TWigs AT A TIME to
    /// make …" states <c>twigs / 1 time</c>; the numerator cannot be settled at the quantity's
    /// definition site, which leaves <see cref="SituationQuantity.BoundEntity"/> empty and every
    /// consumer reading either unit as null. No-op when either unit is blank.
    /// </summary>
    public void SetQuantityRateUnits(int index, string numerator, string denominator)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(numerator) || string.IsNullOrWhiteSpace(denominator))
        {
            return;
        }

        _quantities[index] = _quantities[index] with
        {
            UnitOrRole = numerator.Trim().ToLowerInvariant(),
            PerPeriod = denominator.Trim().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Flags the quantity at <paramref name="index"/> as the event the question asks about
    /// (<see cref="SituationQuantity.IsAskEvent"/>).
    /// </summary>
    public void MarkQuantityAskEvent(int index)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { IsAskEvent = true };
    }

    /// <summary>
    /// Flags the quantity at <paramref name="index"/> as a conserved total after it was recorded.
    /// </summary>
    public void MarkQuantityAggregate(int index)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { IsAggregate = true };
    }

    /// <summary>
    /// Flags the quantity at <paramref name="index"/> as a removal or subtraction after it was recorded.
    /// </summary>
    public void MarkQuantityReduction(int index)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { IsReduction = true };
    }

    /// <summary>
    /// Re-heads the quantity at <paramref name="index"/> on a new <paramref name="unit"/>: the unit is
    /// attributed again, its head noun is bound to a recorded entity (or kept bare), and the former unit
    /// is kept as <see cref="SituationQuantity.UnitModifier"/>. No-op on a blank unit.
    /// </summary>
    public void ReheadQuantityUnit(int index, string unit)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(unit))
        {
            return;
        }

        var quantity = _quantities[index];
        var trimmedUnit = unit.Trim();
        var (features, kindBucket) = QuantityAttribution.Attribute(trimmedUnit, quantity.Surface, _vocab);

        string? boundEntity = null;
        // Safe to index the first token because a blank unit already returned above; "eggs laid
        // daily" still re-heads on "eggs".
        var head = trimmedUnit.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        foreach (var entity in _entities)
        {
            if (string.Equals(entity.Name, head, StringComparison.OrdinalIgnoreCase)) { boundEntity = entity.Name; break; }
        }
        boundEntity ??= head;

        // The old unit survives as UnitModifier, lowercased; a quantity that had no unit gets a
        // null modifier. The surface form is kept and fed to the fresh attribution.
        _quantities[index] = quantity with
        {
            UnitOrRole = trimmedUnit,
            Features = features,
            KindBucket = kindBucket,
            BoundEntity = boundEntity,
            UnitModifier = quantity.UnitOrRole?.Trim().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Sets the dimension axis (<see cref="SituationQuantity.DimensionAxis"/>) the quantity at
    /// <paramref name="index"/> measures along. No-op on a blank axis.
    /// </summary>
    public void SetQuantityDimensionAxis(int index, string axis)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(axis))
        {
            return;
        }

        _quantities[index] = _quantities[index] with { DimensionAxis = axis.Trim().ToLowerInvariant() };
    }

    /// <summary>
    /// Restates the quantity at <paramref name="index"/> as recurring once per <paramref name="period"/>,
    /// dropping any per-each role it carried. No-op on a blank period.
    /// </summary>
    public void SetQuantityRecurrencePeriod(int index, string period)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(period))
        {
            return;
        }

        // A recurrence period and a per-each role exclude each other, so both per-each fields are
        // cleared; "5 per bill" restated per week loses the bill.
        _quantities[index] = _quantities[index] with
        {
            PerPeriod = period.Trim().ToLowerInvariant(),
            PerUnitRole = null,
            IsPerEach = false,
        };
    }

    /// <summary>
    /// Flags the quantity at <paramref name="index"/> as attributive — it modifies a value rather than
    /// carrying a pool.
    /// </summary>
    public void MarkQuantityAttributive(int index)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { IsAttributive = true };
    }

    /// <summary>
    /// Records the canonical unit of the quantity at <paramref name="index"/> and the factor that
    /// converts its value into it. No-op on a blank unit or a non-finite/non-positive factor.
    /// </summary>
    public void SetQuantityCanonicalUnit(int index, string unit, double factor)
    {
        if (index < 0 || index >= _quantities.Count)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(unit))
        {
            return;
        }

        if (!double.IsFinite(factor) || factor <= 0d)
        {
            return;
        }

        _quantities[index] = _quantities[index] with { CanonUnit = unit.Trim().ToLowerInvariant(), CanonScale = factor };
    }

    /// <summary>
    /// Marks an unknown's side as an ordered comparative slot: <c>dir</c> is the direction
    /// the claim's object side must hold. Non-unknown indexes and neutral directions are
    /// no-ops (the side stays an unordered two-sided constraint).
    /// </summary>
    public void SetUnknownComparativeSide(int index, int dir)
    {
        if (index < 0 || index >= _unknowns.Count || dir == 0)
        {
            return;
        }

        // Only the sign is kept, so a dir of 5 is stored as +1 and a dir of -3 as -1.
        _unknowns[index] = _unknowns[index] with { GoalCompareDir = Math.Sign(dir) };
    }

    /// <summary>
    /// Marks an unknown asking for the GAP of comparative scales (<see cref="SituationUnknown.GoalIsGap"/>),
    /// optionally with the quantity KIND the other scale counts in (<paramref name="otherKind"/>).
    /// Non-unknown indexes are no-ops.
    /// </summary>
    public void SetUnknownGapAsk(int index, string? otherKind = null)
    {
        if (index < 0 || index >= _unknowns.Count)
        {
            return;
        }

        _unknowns[index] = _unknowns[index] with
        {
            GoalIsGap = true,
            GoalGapOtherKind = string.IsNullOrWhiteSpace(otherKind) ? null : otherKind.Trim().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Marks an unknown as asking for a DIFFERENCE value rather than a scale gap (story 7844):
    /// "how much more money does Hannah need" — need − have (<paramref name="minuend"/> minus
    /// <paramref name="subtrahend"/> role buckets), with <paramref name="unordered"/> recording a
    /// numeric head ("by how many pennies/more").
    /// </summary>
    public void SetUnknownDifferenceGoal(int index, string minuend, string subtrahend, bool unordered = false)
    {
        // An out-of-range index returns before the role checks, so blank roles throw only when the
        // index is valid.
        if (index < 0 || index >= _unknowns.Count)
        {
            return;
        }

        // Unlike the other setters, blank roles throw instead of being a no-op.
        ArgumentException.ThrowIfNullOrWhiteSpace(minuend);
        ArgumentException.ThrowIfNullOrWhiteSpace(subtrahend);
        _unknowns[index] = _unknowns[index] with
        {
            GoalDiffMinuend = minuend.Trim().ToLowerInvariant(),
            GoalDiffSubtrahend = subtrahend.Trim().ToLowerInvariant(),
            GoalDiffUnordered = unordered,
        };
    }

    /// <summary>
    /// Records a relation between two named situation elements, e.g.
    /// <c>left: David, right: Covey, relation: has 5 less pencils than</c>.
    /// </summary>
    public SituationRelation AddRelation(SituationRelation relation)
    {
        ArgumentNullException.ThrowIfNull(relation);
        _relations.Add(relation);
        return relation;
    }

    /// <summary>
    /// Records a RELATION whose reading is AMBIGUOUS — e.g. <c>in the box two fewer marbles than in
    /// the case</c> is B = A − 2 ("fewer" phrased from the topic outwards) and just as readily
    /// "the case has two fewer than the box". The first alternative is the comparative's own
    /// left-to-right reading and is what <see cref="Relations"/> exposes for every consumer that
    /// needs exactly ONE relation (the singular-content channel, the import's shared-marker reset,
    /// last-relation ⇒ requested); the full ordered group goes to
    /// <see cref="RelationReadings"/>, of which the resolver builds the ORIENTATION cross-product.
    /// </summary>
    public void AddRelationReading(IReadOnlyList<SituationRelation> alternatives)
    {
        ArgumentNullException.ThrowIfNull(alternatives);
        // An empty group is rejected because Relations needs a first reading to expose.
        if (alternatives.Count == 0)
        {
            throw new ArgumentException("A reading group needs at least one alternative.", nameof(alternatives));
        }

        _relationReadings.Add(alternatives);
        // Only the first alternative joins Relations, so a consumer that reads Relations sees one
        // relation per ambiguous sentence and never its rivals.
        _relations.Add(alternatives[0]);
    }

    /// <summary>
    /// Marks a quantity as a conserved group total — "<c>x</c> altogether", "in all", "sum",
    /// "difference", "product", "quotient". Idempotent per index.
    /// </summary>
    public void AddAggregateTotal(int quantityIndex)
    {
        // Negative indexes are skipped, but an index is never checked against Quantities, so a
        // value past the end is still stored; a repeated index is stored only once.
        if (quantityIndex >= 0 && !_aggregateTotals.Contains(quantityIndex))
        {
            _aggregateTotals.Add(quantityIndex);
        }
    }

    /// <summary>
    /// Records an explicit given that doesn't fit any more specific container (rare — prefer
    /// <see cref="AddPremise"/> with <see cref="PremiseStatus.Given"/> for a premise, or
    /// <see cref="AddEntity"/>/<see cref="AddQuantity"/> which already attach one).
    /// </summary>
    public string AddGiven(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        var trimmed = text.Trim();
        _givens.Add(trimmed);
        return trimmed;
    }

}
