/*
 * Gathers the fixed string keys for frame needs and plan operators, plus a byte-backed enum of
 * specimen source classes. The strings are const, so they can serve as switch case labels, and
 * other assemblies that use them compile the values in. Every value is lowercase and hyphenated,
 * so any string matched against them needs that exact spelling.
 */
namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Closed set of FrameNeed kinds the rule catalog uses.
/// Replaces the prior ad-hoc string literals in Intake.MineIntakeNeeds.
/// </summary>
public static class QNeedKind
{
    /// <summary>
    /// Twelve need keys with distinct values, so each string maps back to exactly one constant.
    /// </summary>
    public const string LinkedMember      = "linked-member";
    public const string TopicFacts        = "topic-facts";
    public const string StatedCount       = "stated-count";
    public const string StatedExtreme     = "stated-extreme";
    public const string StatedValues      = "stated-values";
    public const string StatedClaim       = "stated-claim";
    public const string ScalarOperands    = "scalar-operands";
    public const string Projection        = "projection";
    public const string SideFacts         = "side-facts";
    public const string ComparableValues  = "comparable-values";
    public const string ProceduralSteps   = "procedural-steps";
    public const string PlanOutline       = "plan-outline";
}

/// <summary>
/// Closed set of PlanOperator names the rule catalog uses.
/// Matches the case-arm set in Intake.BuildIntakeOutput.
/// </summary>
public static class QPlanOperator
{
    /// <summary>
    /// Fifteen distinct operator keys; holds, modal-holds and fuzzy-holds share a suffix, so they
    /// must be compared by equality rather than by substring.
    /// </summary>
    public const string Name              = "name";
    public const string Describe          = "describe";
    public const string Count             = "count";
    public const string Extreme           = "extreme";
    public const string Nearest           = "nearest";
    public const string Holds            = "holds";
    public const string ModalHolds        = "modal-holds";
    public const string FuzzyHolds        = "fuzzy-holds";
    public const string Difference        = "difference";
    public const string Compare           = "compare";
    public const string Project           = "project";
    public const string Arithmetic        = "arithmetic";
    public const string Conjoin           = "conjoin";
    public const string OfType            = "of-type";
    public const string Filter            = "filter";
}
/// <summary>
/// Unknown is zero, so an unset source class reads as Unknown.
/// </summary>
public enum QaSpecimenSourceClass : byte
{
    Unknown = 0,
    Human = 1,
    ModelDistill = 2,
    LiveWin = 3,
    Canned = 4,
}
