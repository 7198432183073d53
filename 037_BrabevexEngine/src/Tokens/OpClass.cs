namespace Brabevex.Engine.Tokens;

/// <summary>
/// Morphosyntactic class for a Token, sufficient for the Composer & Reception to
/// route a Token to the correct surface-axis renderer. One Token carries one OpClass;
/// where multiple OpClass readings exist for the same surface text (catacrestic
/// noun/verb, adjectival participles), each reading is a separate Token.
/// </summary>
public enum OpClass : byte
{
    /// <summary>
    /// Zero is Unknown, so an unclassified token is never routed as a noun.
    /// </summary>
    Unknown      = 0,

    // Substantive
    CommonNoun   = 1,
    /// <summary>
    /// Values 1..2 are Substantives; keep each group contiguous when adding classes.
    /// </summary>
    ProperNoun   = 2,

    // Active operator (predicate)
    Verb         = 3,

    // Modifier
    Adjective    = 4,
    /// <summary>
    /// Values 4..5 are Modifiers.
    /// </summary>
    Adverb       = 5,

    // (functional) Operator
    Det          = 6,
    /// <summary>
    /// Values 6..12 are functional Operators.
    /// </summary>
    Prep         = 7,
    Aux          = 8,
    Conj         = 9,
    SubordConj   = 10,
    Pron         = 11,
    Poss         = 12,

    // Punctuation
    PunctSoft    = 13,   // , ; :
    /// <summary>
    /// Soft and hard punctuation are split so clause-level and sentence-level breaks route
    /// differently.
    /// </summary>
    PunctHard    = 14,   // . ? !

    // Finer classes
    Number       = 15,
    Quantifier   = 16,
    Temporal     = 17,
    Locative     = 18,
    Modifier     = 19,
    Comparison   = 20,
    ScaffoldNoun = 21,
    VerbOrNoun   = 22,
    Particle     = 23,
}
