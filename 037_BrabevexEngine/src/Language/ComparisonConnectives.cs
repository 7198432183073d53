namespace Brabevex.Engine.Language;

/// <summary>
/// Comparison-clause connectives a vocabulary may declare. The PMF's English
/// clause composer historically inlines these words verbatim ("both", "while",
/// "in contrast", ...). Per Core Principle 1 (Lexicon-Driven Agnosticism —
/// kb/process/core-principles.md:461) no English literal word should be hard
/// coded in the engine; a vocabulary fact owns each one.
///
/// These are clause-level connectives, NOT operational math symbols (cf.
/// <see cref="OperationalNotation"/>, which carries characters introduced in
/// operator or constraint definitions). Each property holds the word form the
/// engine inlines between comparison operands; an empty string means the
/// language has no concrete connective for that slot (callers MUST then
/// degrade to a bare comparison or scope reference rather than synthesising an
/// English word).
/// </summary>
public sealed record ComparisonConnectives(
    string Both,
    string SharedCopulaPast,
    string While,
    string Also,
    string InContrast,
    string ClauseSeparator)
{
    /// <summary>
    /// Fail-closed "no comparison-connective vocabulary loaded" value. Every
    /// slot is empty except <see cref="ClauseSeparator"/>, which retains the
    /// historical ";" separator (not English) so anti-negation pattern
    /// splitting still functions on uncurated runs.
    /// </summary>
    public static ComparisonConnectives Empty { get; } = new(
        string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, ";");
}
