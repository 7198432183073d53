using System.Buffers;
using System.Text;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compose;

/// <summary>
/// Composes a single English sentence from a typed
/// <see cref="Triple"/> (Subject, Relation, Object). Each triple is
/// rendered canonically into a subject-verb-object sentence with
/// the relation's verb mapped through a per-relation pattern.
/// </summary>
/// <remarks>
/// The renderer is paragraph-agnostic. It consumes the substrate
/// triple, not a sentence-shaped railway, and emits a single sentence
/// terminated by a period.
/// </remarks>
public sealed class SentenceRenderer
{
    /// <summary>
    /// Supplies the determiner lookups and past-tense inflection; the renderer itself holds no
    /// lexicon.
    /// </summary>
    private readonly ILanguage _language;

    /// <summary>Constructs a renderer parameterized by the language operative carrying the lexicon and inflection used to compose.</summary>
    /// <param name="language">The runtime language operative — the orchestrator's supplied <see cref="ILanguage"/>.</param>
    public SentenceRenderer(ILanguage language)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        _language = language;
    }

    /// <summary>Renders a single sentence from one triple, terminated by a period.</summary>
    /// <param name="triple">The typed triple to compose.</param>
    /// <returns>The composed sentence's surface text.</returns>
    /// <remarks>
    /// Pattern dispatch rests on the closed relation enum.
    /// </remarks>
    public string Render(Triple triple)
    {
        System.ArgumentNullException.ThrowIfNull(triple);
        // Only the first character is raised; the rest of the subject keeps its casing.
        var sb = new StringBuilder(CapitalizeFirst(triple.Subject.Surface));
        sb.Append(' ');

        // Cue modifier emitted once, before the connector verb on past-tense clauses — `X was mainly
        // in Y` / `X was mainly associated with Y`. On active-voice carriers the `was` is dropped
        // and the cue stands directly before the preposition.
        string duringCue = null;

        // A relation outside these cases appends nothing here, so the sentence becomes the subject
        // and its trailing space followed by any modifiers and the period.
        switch (triple.Relation)
        {
            case TripleRelation.IsA:
                sb.Append("was ");
                // PickArticle returns an empty string for a null or empty object, so a missing
                // object leaves "was " with a trailing space before the period.
                sb.Append(PickArticle(triple.Object?.Surface));
                if (triple.Object != null)
                {
                    // The space is needed only when an article was emitted; an object that already
                    // opens with a determiner follows "was " directly, as in "was the capital".
                    if (NeedsArticleSpace(triple.Object.Surface)) sb.Append(' ');
                    sb.Append(triple.Object.Surface);
                }
                break;
            case TripleRelation.NotIsA:
                sb.Append("was not ");
                sb.Append(PickArticle(triple.Object?.Surface));
                if (triple.Object != null)
                {
                    if (NeedsArticleSpace(triple.Object.Surface)) sb.Append(' ');
                    sb.Append(triple.Object.Surface);
                }
                break;
            case TripleRelation.Attr:
                sb.Append("was ");
                if (triple.Object != null) sb.Append(triple.Object.Surface);
                break;
            case TripleRelation.AtLoc:
                duringCue = EventCueModifier(triple);
                // A single-word modifier becomes a cue before the preposition: passive gives "X
                // was mainly in Y", active drops "was" and gives "X mainly in Y". With no cue the
                // plain "was in" always appears.
                if (duringCue is null || triple.CueVoice != ClauseVoice.Active)
                {
                    sb.Append("was ");
                }
                if (duringCue is not null)
                {
                    sb.Append(duringCue);
                    sb.Append(' ');
                }
                sb.Append("in ");
                if (triple.Object != null) sb.Append(triple.Object.Surface);
                break;
            case TripleRelation.Has:
                sb.Append("had ");
                if (triple.Object != null) sb.Append(triple.Object.Surface);
                break;
            case TripleRelation.Did:
                sb.Append(InflectVerb(triple.Verb));
                if (triple.Object != null)
                {
                    sb.Append(' ');
                    sb.Append(triple.Object.Surface);
                }
                break;
            case TripleRelation.DidIntrans:
                sb.Append(InflectVerb(triple.Verb));
                break;
            case TripleRelation.About:
            case TripleRelation.From:
            case TripleRelation.With:
            case TripleRelation.Against:
            case TripleRelation.For:
            case TripleRelation.When:
                duringCue = EventCueModifier(triple);
                if (duringCue is null || triple.CueVoice != ClauseVoice.Active)
                {
                    sb.Append("was ");
                }
                if (duringCue is not null)
                {
                    sb.Append(duringCue);
                    sb.Append(' ');
                }
                // An explicit verb takes the place of the relation's preposition; When has no
                // preposition of its own and falls back to "in".
                sb.Append(triple.Verb.Length > 0 ? triple.Verb : DefaultPreposition(triple.Relation));
                if (triple.Object != null)
                {
                    sb.Append(' ');
                    sb.Append(triple.Object.Surface);
                }
                break;
        }

        // Append any modifier words. Skip the cue modifier — it has already been emitted
        // before the connector verb as part of the sentence's past-tense bridge.
        foreach (var modifier in triple.Modifiers)
        {
            // The match is by string value, so a modifier equal to the cue is never printed twice;
            // a cue is only ever the sole modifier, so nothing else is skipped.
            if (modifier == duringCue) continue;
            sb.Append(' ');
            sb.Append(modifier);
        }

        sb.Append('.');
        return sb.ToString();
    }

    // Returns the triple's modifier when it carries exactly one single-word modifier, otherwise
    // null. The clause-voice gate at the call sites decides whether `was` precedes it; the
    // modifier loop skips it as the same string already emitted.
    private static string EventCueModifier(Triple triple)
    {
        // Two or more modifiers, or a single one containing a space, gives no cue: "mainly"
        // qualifies, "very mainly" and two separate words do not.
        if (triple.Modifiers.Count != 1 || triple.Modifiers[0].Contains(' '))
        {
            return null;
        }

        return triple.Modifiers[0];
    }

    private static string DefaultPreposition(TripleRelation relation)
        => relation switch
        {
            TripleRelation.About => "about",
            TripleRelation.From => "from",
            TripleRelation.With => "with",
            TripleRelation.Against => "against",
            TripleRelation.For => "for",
            _ => "in",
        };

    // Determiner selection runs through IsAlreadyDetermined: a complement whose first word is
    // already a determiner takes no article; otherwise the first letter picks `a` or `an`.
    private string PickArticle(string complement)
    {
        if (string.IsNullOrEmpty(complement))
        {
            return string.Empty;
        }

        // Only the first space-separated word is tested, so "the old city" counts as determined
        // while "old the city" does not.
        var firstWord = complement.Split(' ', 2)[0];
        if (IsAlreadyDetermined(firstWord))
        {
            return string.Empty;
        }
        // The vowel test reads letters, not sounds, so "hour" takes "a" and "unit" takes "an".
        var first = char.ToLowerInvariant(complement[0]);
        return first is 'a' or 'e' or 'i' or 'o' or 'u' ? "an" : "a";
    }

    private bool NeedsArticleSpace(string complement)
    {
        if (string.IsNullOrEmpty(complement))
        {
            return false;
        }
        var firstWord = complement.Split(' ', 2)[0];
        return !IsAlreadyDetermined(firstWord);
    }

    // Combines three detection layers:
    //   (1) surface-string fast paths for the canonical a/an/the tokens
    //   (2) the language operative's IsSecondaryDeterminer predicate
    //   (3) the determiner-class gate (OpClass.Det/Poss) from the operative's Classify surface
    // The three layers cover the determiner space the sentence-composer surface must
    // distinguish.
    private bool IsAlreadyDetermined(string firstWord)
    {
        if (string.IsNullOrEmpty(firstWord))
        {
            return false;
        }
        var lower = firstWord.ToLowerInvariant();
        // Fast path for the three common articles before the language operative is consulted.
        if (lower == "a" || lower == "an" || lower == "the")
        {
            return true;
        }
        if (_language.IsSecondaryDeterminer(lower))
        {
            return true;
        }
        var opClass = _language.Classify(lower);
        if (opClass == OpClass.Det || opClass == OpClass.Poss)
        {
            return true;
        }
        return false;
    }

    private string InflectVerb(string lemma) => _language.PastTense(lemma);

    private static bool IsVowel(char c)
    {
        return c is 'A' or 'E' or 'I' or 'O' or 'U' or 'a' or 'e' or 'i' or 'o' or 'u';
    }

    private static string CapitalizeFirst(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (char.IsUpper(s[0])) return s;
        // Changing only the first character this way builds the result in one allocation rather
        // than a substring plus concatenation.
        return string.Create(s.Length, s, static (span, src) =>
        {
            src.AsSpan().CopyTo(span);
            span[0] = char.ToUpperInvariant(span[0]);
        });
    }
}
