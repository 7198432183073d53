using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>A needed fact the evidence did not supply. The goal fields record what the question asks
/// for, so a composer can resolve it without re-parsing the prompt.</summary>
public sealed record SituationUnknown(
    string Description,
    string? SlotName = null,
    MathMeasureKind GoalMeasure = MathMeasureKind.Unspecified,
    bool GoalIsPriorState = false,
    bool GoalIsAggregate = false,
    // "How many fewer/more X than Y" (X−Y): the minuend/subtrahend collection KEYS and the expected
    // compare direction (-1 asks "fewer", +1 "more"; 0 for a difference/total).
    string? GoalDiffMinuend = null,
    string? GoalDiffSubtrahend = null,
    int GoalCompareDir = 0,
    // The asked count is the ABSOLUTE difference of two sides neither framed as the minuend — "how many
    // different between X and Y", "how many more cans than boxes".
    bool GoalDiffUnordered = false,
    // The TEMPORAL window a rate goal resolves over ("weekly" / "daily" / "monthly" / "hourly",
    // lower-cased).
    string? GoalPeriod = null,
    // "average/avg": the goal asks for a quotient.
    bool GoalIsAverage = false,
    string? GoalUnit = null,
    string? GoalUnitOf = null,
    bool GoalUnitIsCollective = false,
    bool GoalIsPerUnit = false,
    // STRUCTURAL sub-kind of the measure goal (ConvertedQuantity / PercentOf / UnitOfCollection /
    // Quotient / QuantityMinusPart / IntDivRemainder / Ratio).
    string? GoalSubKind = null,
    // How the head compounds: SumOf, PerUnitTotal, PercentOf, or Quotient.
    string? GoalHeadKind = null,
    // "how many left" — the asked value is a DEFICIT between the progress so far and a threshold.
    bool GoalIsGap = false,
    string? GoalGapOtherKind = null);

/// <summary>A STRUCTURED directional link between two settled 2-place atoms: a subject, the relation
/// kind, the indices of the value, scale and offset operands, the reference party and the offset sign.
/// <para><b>2-place only.</b> A 3-argument offset ("A is 4 miles <i>along the north edge of C</i>")
/// is not represented by this record.</para></summary>
public sealed record SituationRelation(
    string Subject, RelationKind Kind, int ValueIndex = -1, string? RefParty = null,
    int ScaleIndex = -1, int OffsetIndex = -1, int OffsetSign = 0,
    // The payoff's DECLARED measure: a motion pay-off ("hits double his average speed", "doubling his
    // rate/height", "9 mph faster") MULTIPLIES the operand's measured value.
    MathMeasureKind Measure = MathMeasureKind.Unspecified) : IEquatable<SituationRelation>;

/// <summary>One structured step-observation on the per-problem reasoning account — the step number,
/// a snippet of the prompt, the outcome and an optional detail.</summary>
public sealed record StepObserve(int StepNumber, string PromptSnippet, StepOutcomeKind Outcome, string? Detail = null);
