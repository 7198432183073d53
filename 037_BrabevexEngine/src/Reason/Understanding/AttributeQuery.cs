using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// A surface-read attribute question -- a different question shape from the which-X ask, so it
/// gets its own reader. It recognises "What is the occupation of the astronaut?": the attribute
/// is the modified noun head (<see cref="Attribute"/>), and the subject is the whole nmod phrase
/// after the of-case (<see cref="Entity"/>). A dependency-parser read, no substring matching.
/// </summary>
/// <remarks>Created by <see cref="Read"/>.</remarks>
/// <param name="Attribute">The asked-about attribute word (e.g. "occupation").</param>
/// <param name="Entity">The possessor phrase after the of-case, lowercased (e.g. "the astronaut").</param>
/// <param name="EntityRaw">The possessor phrase in its original surface form.</param>
public sealed record AttributeQuery(string Attribute, string Entity, string EntityRaw)
{
    /// <summary>
    /// Read an attribute question, or <c>null</c> when the text is not one. The shape is: a
    /// nominal head (the attribute) with an of-case modifier (the possessor phrase) -- both on the
    /// dependency graph, not matched by a substring. The attribute is the modified head.
    /// </summary>
    /// <param name="lang">The resolution authority over which grammar tokens exist (surface in, ID out).</param>
    public static AttributeQuery? Read(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        // Terminators are trimmed before splitting so a trailing "?" does not become a token the
        // parser sees.
        var words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        if (words.Count == 0) return null;
        var tree = new DependencyTree(DependencyPipeline.Parse(words));

        // Token indices are 1-based; 0 is the root's head marker.
        for (var i = 1; i <= tree.Count; i++)
        {
            // Subtyped relations such as "nmod:poss" match on their base "nmod".
            if (Base(tree.RelationOf(i)) != "nmod") continue;
            var caseTok = tree.FirstChild(i, "case");
            // Only an "of" case qualifies; "the occupation for the astronaut" is not read as an
            // attribute question.
            if (caseTok is not { } c || tree.Surface(c) != "of") continue;
            var head = tree.HeadOf(i);
            // A head below 1 means the nmod hangs off the root slot; the attribute must be a real
            // noun token.
            if (head < 1 || tree.Upos(head) is not ("NOUN" or "PROPN")) continue;
            // The possessor phrase is the FULL modifier span; the attribute is the modified head.
            return new AttributeQuery(tree.ModifiedHead(head), tree.Phrase(i), tree.PhraseOriginal(i));
        }

        // The first qualifying nmod wins; later of-phrases are ignored.
        return null;
    }

    private static string Base(string rel)
    {
        var colon = rel.IndexOf(':');
        // Strips the relation subtype: "nmod:poss" gives "nmod".
        return colon >= 0 ? rel[..colon] : rel;
    }
}
