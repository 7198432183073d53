/*
 * Holds one numeric value plus optional tags for its unit or role, comparison direction, period
 * scaling and canonical unit. The computed properties below sort it into kinds using the lexical
 * feature flags and a few literal unit words. IsCountThing negates every other kind test, so any
 * new kind must also be excluded there.
 */
using Brabevex.Engine.Lexicon;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>One quantity tagged with the nearest following noun.</summary>
public sealed record SituationQuantity(double Value, string? UnitOrRole = null, string? Surface = null, LexFeature Features = LexFeature.None, string? KindBucket = null, string? BoundEntity = null, bool IsPerEach = false, string? PerUnitRole = null, bool IsReduction = false, bool IsPercent = false, bool IsAggregate = false, string? CompareSubject = null, string? CompareObject = null, int CompareDir = 0, string? RefEntity = null, int SentenceIndex = -1, bool IsAttributive = false, /// <summary>Ordinal/indexed position ("first ticket" → 1, "fifth ticket" → 5, "second ticket" → 2).</summary>
bool IsPositional = false,
string? PerPeriod = null,
double PeriodScaleToGoal = 0,
string? DimensionAxis = null,
bool IsAdditive = false,
bool ChargeOnTotal = false,
double UnitScaleToSibling = 0,
bool IsRemainderState = false,
bool IsRelationalScale = false,
string? ChainPeriod = null,
/// <summary>scale of the inner cycle (hours per week = 168).</summary>
double ChainPeriodScale = 0,
string? CanonUnit = null, double CanonScale = 0,
double DenCollectiveCount = 0,
bool IsAskEvent = false,
string? UnitModifier = null)
{
    /// <summary>
    /// True when either temporal flag is set, or when the unit is "clock", "hours", "AM" or "PM" in
    /// any letter case. For example, a unit of "Hours" with no flags counts as temporal.
    /// </summary>
    public bool IsTemporal => (Features & (LexFeature.TemporalNoun | LexFeature.TemporalHead))!=0
        || string.Equals(UnitOrRole,"clock",System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(UnitOrRole,"hours",System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(UnitOrRole,"PM",System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(UnitOrRole,"AM",System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(UnitOrRole,"am",System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(UnitOrRole,"pm",System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each measure test checks a single flag bit, so one quantity can be money and rate at the
    /// same time.
    /// </summary>
    public bool IsMoney  => (Features&LexFeature.MeasureMoney )!=0;
    public bool IsLength => (Features&LexFeature.MeasureLength)!=0;
    public bool IsRate   => (Features&LexFeature.MeasureRate  )!=0;
    public bool IsWeight => (Features&LexFeature.MeasureWeight)!=0;
    public bool IsVolume => (Features&LexFeature.MeasureVolume)!=0;
    /// <summary>
    /// A shell is a partitive, meta-taxonomic or junk-apposition noun, or the unit "fraction" in
    /// any case.
    /// </summary>
    public bool IsShell => (Features&(LexFeature.PartitiveNoun|LexFeature.MetaTaxonomic|LexFeature.JunkKindApposition))!=0 || string.Equals(UnitOrRole,"fraction",System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches "times more" through the "times " prefix, but not "timesheet", because the prefix
    /// includes the space.
    /// </summary>
    public bool IsScaleFactor => (Features&LexFeature.MeasureScale)!=0 || string.Equals(UnitOrRole,"times",System.StringComparison.OrdinalIgnoreCase) || string.Equals(UnitOrRole,"as",System.StringComparison.OrdinalIgnoreCase) || (UnitOrRole?.StartsWith("times ",System.StringComparison.OrdinalIgnoreCase)==true);
    /// <summary>
    /// KindBucket must equal "thing" exactly, with case mattering, unlike the unit checks. A
    /// KindThing quantity that also carries MeasureMoney is not a count thing.
    /// </summary>
    public bool IsCountThing => !IsShell && !IsScaleFactor && !IsTemporal && !IsMoney && !IsLength && !IsRate && !IsWeight && !IsVolume && ((Features&LexFeature.KindThing)!=0||KindBucket=="thing");
}
