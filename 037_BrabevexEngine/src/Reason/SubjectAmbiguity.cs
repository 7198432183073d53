namespace Brabevex.Engine.Reason;

/// <summary>
/// In-session subject ambiguity (Ambiguity Design Rule 1.1): session
/// state, not a DecodeRequest field. When the input head matches >= 2
/// homograph senses and none is user-named, the turn proceeds on a
/// stable default (unanimous shortest display) but records the runners-up
/// here so the next turn can offer "did you mean" rather than silently
/// answering the wrong sense. Cleared by Session.Reset at test boundaries.
/// </summary>
/// <param name="Subject">The ambiguous head as matched (pre-alias; the
/// follow-up is re-gated so an alias target disambiguates cleanly).</param>
/// <param name="Assumed">The sense display the turn resolved to — the
/// unanimous shortest (senses sort shortest then ordinal, and only a
/// unanimous group is soft-defaulted).</param>
/// <param name="Alternatives">The other enumerable sense displays the
/// user may answer with for specification and for "valid replies …".</param>
public sealed record SubjectAmbiguity(
    string Subject,
    string Assumed,
    IReadOnlyList<string> Alternatives);
