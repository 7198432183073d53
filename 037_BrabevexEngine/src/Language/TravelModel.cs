/*
 * Two enums for travel goals and quantity frames, implicitly numbered from zero.
 */
namespace Brabevex.Engine.Language;

public enum TravelGoalKind
{
    To = 0,
    Across,
    Around,
    FromTo,
}

public enum QuantFrame
{
    DurationTravel = 0,
    RequiredRate,
    ReachableLength,
    DegreeFact,
}
