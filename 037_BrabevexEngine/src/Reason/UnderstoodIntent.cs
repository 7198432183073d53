namespace Brabevex.Engine.Reason;

/// <summary>
/// Session fact: the last PLAN the user CONFIRMED (affirmative after
/// offer) with an executable intent, so a later clarifying follow-up
/// inherits what WAS understood ("yes i was using Google Docs api"
/// -> re-ask the ORIGINAL to_gdoc plan). Session-scoped, not a
/// DecodeRequest field; Reset at test case boundaries.
/// </summary>
public sealed record UnderstoodIntent(
    string PlanDescription,
    string Topic,
    string UnmetNeed,
    bool SuppressLadder = false);
