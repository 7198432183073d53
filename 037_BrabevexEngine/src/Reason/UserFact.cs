namespace Brabevex.Engine.Reason;

/// <summary>
/// One clause the user stated about themselves or the world in a chat turn: subject, verb,
/// optional object and modifiers, with the turn it came from and its intent (fact or goal).
/// </summary>
public sealed record UserFact(
    int TurnIndex,
    Intent Intent,
    string Subject,
    string Verb,
    string? Object,
    IReadOnlyList<string> Modifiers);
