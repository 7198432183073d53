namespace Brabevex.Engine.Language;

/// <summary>
/// The shape of a quantitative question — "how much / how many / how long / how big /
/// how busy / how popular / how close / is it worth" — recognised from form and surface.
/// Carries the frame plus the agent, verb, target, goal kind, origin, degree phrase and
/// optional given phrases read off the user's input.
/// </summary>
public sealed record QuantitativeShape(
    QuantFrame Frame,
    string Agent,
    string Verb,
    string Target,
    string TargetPhrase,
    TravelGoalKind GoalKind = TravelGoalKind.To,
    string Origin = "",
    string OriginPhrase = "",
    string DegreePhrase = "",
    IReadOnlyList<string>? GivenPhrases = null);

#if BRABEVEX_REPEAT_COPY // older enum QuantFrame; the built copy (the members callers use) is Language/TravelModel.cs
/// <summary>
/// The frames in the quantitative modality.
/// </summary>
public enum QuantFrame
{
    /// <summary>
    /// Magnitude / metric questions — "how big is X?", "how wide is Y?", "how deep is Z?",
    /// "how tall is W?", "how heavy is V?".
    /// </summary>
    QuantifiedMagnitude,

    /// <summary>
    /// Count questions — "how many X?".
    /// </summary>
    QuantifiedCount,

    /// <summary>
    /// Density questions — "how busy is X area?", "is it busy in X area?", "how popular is
    /// X?", "is it open now?".
    /// </summary>
    QuantifiedDensity,

    /// <summary>
    /// Travel-time questions — "how long to X?", "how far to X?", "how close is X?".
    /// </summary>
    QuantifiedTravel,
}
#endif
