using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>One step inside a pattern: a set of acceptable op-classes with a quantifier.</summary>
public sealed record PatternStep(
    IReadOnlyList<OpClass> Kinds,
    Quantifier Quantifier);
