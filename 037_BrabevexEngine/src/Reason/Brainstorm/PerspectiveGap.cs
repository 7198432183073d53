namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// A brainstorm-local gap finding for one perspective.
/// </summary>
/// <param name="Label">The perspective the gap belongs to.</param>
/// <param name="Kind">What kind of gap.</param>
/// <param name="Message">The human-readable description.</param>
public sealed record PerspectiveGap(string Label, GapKind Kind, string Message);
