namespace Brabevex.Engine.Mining;

/// <summary>
/// Agent 3 of the foundation build: a learned **causal edge** candidate.
/// Two vocab concepts that repeatedly co-occur inside causal-verb contexts,
/// proposed for human ratification before they are asserted as a
/// <see cref="Substrate.GrammarTriples.Role.Cause"/> /
/// <see cref="Substrate.GrammarTriples.Role.Effect"/> triple.
/// </summary>
public sealed record CoocCandidate(
    string CauseSurface,
    string EffectSurface,
    string Verb,
    ulong Count);
