namespace Brabevex.Engine.Grammar;

/// <summary>Repetition of a pattern element: exactly one, optional, zero or more, one or more.</summary>
public enum Quantifier : byte
{
    /// <summary>
    /// One is zero, so an element whose quantifier is never set matches exactly once.
    /// </summary>
    One = 0,
    Optional = 1,
    Star = 2,
    Plus = 3,
}
