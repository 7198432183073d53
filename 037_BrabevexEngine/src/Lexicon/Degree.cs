namespace Brabevex.Engine.Lexicon;

/// <summary>
/// Comparative-shape axis: does this adjective take comparative forms
/// (more/less), superlative forms (most/least), or no comparative axis at all?
///
/// Orthogonal to <see cref="Polarity"/>: an adjective can be
/// <see cref="Degree.Comparative"/> AND <see cref="Polarity.Less"/> simultaneously
/// ("cheaper" is comparative of subtractive polarity).
/// </summary>
public enum Degree : byte
{
    /// <summary>No comparative shape. Absolute / relational / pseudo-adjective.</summary>
    Unknown = 0,

    /// <summary>Base form ("older"). Wired but unused today.</summary>
    Positive,

    /// <summary>Comparative form ("cheaper"). The orthogonal axis to Polarity.</summary>
    Comparative,

    /// <summary>Superlative form ("biggest"). Future cycle.</summary>
    Superlative,
}
