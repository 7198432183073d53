namespace Brabevex.Engine.Tokens;

/// <summary>
/// Grammatical gender class for a Substantive token. For languages without a productive
/// gender system (English), all Substantives carry <see cref="Unknown"/>.
/// For gendered languages (Polish, German, French, Swahili, etc.), the substrate token
/// for every Substantive sense carries one of these classes and the Reception decoder
/// enforces agreement with all modifiers, determiners, and pronouns in the sentence.
/// Gender is a property of the SENSE, not the surface.
/// </summary>
public enum Gender : byte
{
    /// <summary>
    /// Zero is Unknown, the value every English Substantive carries. Plural shares this enum, so a
    /// plural sense has no separate masculine or feminine class.
    /// </summary>
    Unknown  = 0,
    Masculine = 1,
    Feminine = 2,
    Neuter   = 3,
    Plural   = 4,
}
