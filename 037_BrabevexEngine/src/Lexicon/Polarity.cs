namespace Brabevex.Engine.Lexicon;

/// <summary>
/// Additive/subtractive polarity axis of an adjective; orthogonal to <see cref="Degree"/>.
/// </summary>
public enum Polarity : byte
{
    /// <summary>
    /// None is zero, so an adjective with no polarity record carries neither More nor Less.
    /// </summary>
    None = 0,
    More = 1,
    Less = 2,
}
