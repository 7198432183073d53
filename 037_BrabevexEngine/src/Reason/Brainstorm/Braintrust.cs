namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// A named set of brainstorm lenses — an untuned, fully-explainable panel.
/// Unlike a pack's declarative
/// <c>Persona</c> weights this carries NO per-lens scalar: the only tunable is
/// roster composition, and the lenses inside are first-principles.
///
/// <para><b>status:draft.</b> Today a braintrust is a roster only. Per-seat
/// authority patterns and a voting rule are the documented follow-up
/// — a lift, not part of this slice.
/// </para>
/// </summary>
public sealed record Braintrust(string Name, IReadOnlyList<string> LensIds);
