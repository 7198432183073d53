namespace Brabevex.Engine.Language;

/// <summary>
/// Modal force gated by LanguageTables (d.modal markers). Necessity is anchor-topic
/// with force.Necessity (would-be force.Assertion — modal carries the
/// truth-commitment discriminator, not assertion). Possibility flips cardinal to
/// force.Choice (option among sample space). None preserves the parser's
/// syntax-shape base assignment.
/// </summary>
public enum ModalForce : byte
{
    /// <summary>
    /// None keeps the parser's base force; only Necessity and Possibility override it.
    /// </summary>
    None = 0,
    Necessity = 1,
    Possibility = 2,
}
