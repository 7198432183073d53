using System.Collections.Generic;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Lexicon;

/// <summary>
/// Lexicon entries of one surface form. Each Entry is one SENSE of the
/// surface form (one POS, one set of feature constraints, one or more
/// senses). A surface like "watch" has multiple entries — one as a noun
/// (instrument) and one as a verb (perceive). Adding several entries for
/// one surface is how polysemy is represented.
///
/// POS strings follow the Brabevex NSM bootstrap convention:
///   "verb"   . "noun"     . "proper_noun" . "aux"     . "pron"
///   "adj"    . "adv"      . "det"         . "prep"
///   "conj"   . "subord_conj"               . "poss"
/// </summary>
public sealed class LexiconRecord
{
    /// <summary>
    /// The surface form shared by every entry in Entries; each entry is one sense of it, so
    /// polysemy means several entries here, not several records.
    /// </summary>
    public string Surface { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a record with no entries enumerates as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get; init; } = System.Array.Empty<Entry>();
}

public sealed class Entry
{
    /// <summary>
    /// Matched exactly and case-sensitively by OpClass(); a tag outside the listed spellings,
    /// including the empty default, maps to no word class.
    /// </summary>
    public string Pos { get; init; } = string.Empty;
    public string Lemma { get; init; } = string.Empty;

    /// <summary>
    /// An entry may carry several senses under one POS and feature set; empty by default.
    /// </summary>
    public IReadOnlyList<Sense> Senses { get; init; } = System.Array.Empty<Sense>();

    public Brabevex.Engine.Tokens.Gender Gender { get; init; }
    public Degree Degree { get; init; }
    public Polarity Polarity { get; init; }
    public bool Gradable { get; init; }
    public LexFeature Features { get; init; }
    /// <summary>
    /// Unlike the other string members this has no initializer, so it stays null when not set.
    /// </summary>
    public string KindBucket { get; init; }
    public IReadOnlyList<string> Attributes { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Word class of this entry's POS string, including its long-form aliases.
    /// Returns null for an unrecognised POS.
    /// </summary>
    public OpClass? OpClass() => Pos switch {
        "verb" => Brabevex.Engine.Tokens.OpClass.Verb,
        "noun" => Brabevex.Engine.Tokens.OpClass.CommonNoun,
        "proper_noun" => Brabevex.Engine.Tokens.OpClass.ProperNoun,
        "adj" or "adjective" => Brabevex.Engine.Tokens.OpClass.Adjective,
        "adv" or "adverb" => Brabevex.Engine.Tokens.OpClass.Adverb,
        "det" or "determiner" => Brabevex.Engine.Tokens.OpClass.Det,
        "prep" or "preposition" => Brabevex.Engine.Tokens.OpClass.Prep,
        "aux" or "auxiliary" => Brabevex.Engine.Tokens.OpClass.Aux,
        "conj" or "conjunction" => Brabevex.Engine.Tokens.OpClass.Conj,
        "subord_conj" or "subord" or "subordinating" or "subordinating_conjunction" => Brabevex.Engine.Tokens.OpClass.SubordConj,
        "pron" or "pronoun" => Brabevex.Engine.Tokens.OpClass.Pron,
        "poss" or "possessive" => Brabevex.Engine.Tokens.OpClass.Poss,
        _ => null
    };
}
