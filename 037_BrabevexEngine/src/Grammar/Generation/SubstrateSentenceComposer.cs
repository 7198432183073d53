using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Record = Brabevex.Engine.Substrate.GrammarTriples.Record;

namespace Brabevex.Engine.Grammar.Generation;

/// <summary>
/// One stored fact rendered as one clause. The clause's content roles (subject, predicate head,
/// object, copula, determiner) are handed to the induced constituent grammar first; when no
/// induced construction carries every content role, the relation's own clause shape is used
/// (subject + copula + complement, subject + have + object, subject + verb + object), followed by
/// the record's modifiers. No terminal punctuation: callers capitalise and terminate.
/// </summary>
public static class SubstrateSentenceComposer
{
    /// <summary>
    /// The clause for <paramref name="record"/>, its subject spoken as <paramref name="reference"/>
    /// (a pronoun or epithet) when one is given. <paramref name="contextPresent"/> says the subject
    /// was already introduced, so a bare common-noun subject takes the definite article.
    /// Null when the record lacks what its relation needs (a complement, a verb).
    /// </summary>
    public static string? ComposeSentence(
        InducedConstituentGrammar grammar,
        Record record,
        ILanguage lang,
        string? reference,
        Func<string, bool>? vocabContains,
        bool contextPresent,
        FactTense? tenseOverride = null,
        Vocab.Vocab? vocab = null,
        INgramOracle? oracle = null)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(lang);

        string subject = string.IsNullOrWhiteSpace(reference) ? record.Subj.Surface.Trim() : reference.Trim();
        if (subject.Length == 0) return null;
        if (contextPresent && string.IsNullOrWhiteSpace(reference))
            subject = DetermineDefinite(subject, lang, vocab, oracle);

        bool past = (tenseOverride ?? record.Tense) == FactTense.Past;
        bool plural = lang.TakesPluralAgreement(subject);
        string obj = record.Obj?.Surface?.Trim() ?? string.Empty;
        string verb = record.Verb.Trim();

        string? complement;
        string predicate;
        var fact = new Dictionary<string, string>(StringComparer.Ordinal) { ["nsubj"] = subject };
        switch (record.Relation)
        {
            case TripleRelation.IsA:
            case TripleRelation.NotIsA:
            {
                if (obj.Length == 0) return null;
                string cop = lang.CopulaFor(past, plural);
                if (record.Relation == TripleRelation.NotIsA)
                {
                    if (lang.NegationMarkers.Count == 0) return null;
                    cop += " " + lang.NegationMarkers[0];
                }
                complement = record.ObjectDefinite ? DetermineDefinite(obj, lang, vocab, oracle)
                    : record.ObjectIndefinite ? Indefinite(obj, lang, vocabContains)
                    : DetermineObject(obj, lang);
                predicate = cop;
                fact["root.cop"] = cop;
                fact["root"] = complement;
                break;
            }
            case TripleRelation.Attr:
            {
                if (obj.Length == 0) return null;
                predicate = lang.CopulaFor(past, plural);
                complement = obj;
                fact["root.cop"] = predicate;
                fact["root"] = obj;
                break;
            }
            case TripleRelation.Has:
            {
                if (obj.Length == 0) return null;
                predicate = past ? lang.PastTense("have") : plural ? "have" : lang.PresentTenseThirdPerson("have");
                complement = DetermineObject(obj, lang);
                fact["root"] = predicate;
                fact["obj"] = complement;
                break;
            }
            default:
            {
                string prep = obj.Length == 0 ? string.Empty : PrepositionFor(record.Relation, lang);
                if (verb.Length == 0)
                {
                    // A typed fact with no verb reads as a copular location/time/with phrase.
                    if (obj.Length == 0 || prep.Length == 0) return null;
                    predicate = lang.CopulaFor(past, plural);
                }
                else
                {
                    predicate = verb;
                }
                complement = obj.Length == 0 ? null
                    : prep.Length > 0 ? prep + " " + obj
                    : DetermineObject(obj, lang);
                fact["root"] = predicate;
                if (complement is not null) fact["obj"] = complement;
                break;
            }
        }

        string clause = FromGrammar(grammar, fact, lang)
            ?? string.Join(' ', new[] { subject, predicate, complement ?? string.Empty }.Where(p => p.Length > 0));
        string modifiers = record.ModifiersJoined.Trim();
        if (modifiers.Length > 0 && !clause.Contains(modifiers, StringComparison.OrdinalIgnoreCase))
            clause += " " + modifiers;
        return clause;
    }

    /// <summary>
    /// An object phrase as it stands in a clause: unchanged when it already opens with a
    /// determiner, is a name, a number or a date, or reads plural; otherwise with the indefinite
    /// article.
    /// </summary>
    public static string DetermineObject(string surface, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(lang);
        string s = surface.Trim();
        if (NeedsNoDeterminer(s, lang)) return s;
        if (!string.Equals(lang.SingularizeNoun(s), s, StringComparison.OrdinalIgnoreCase)) return s;
        return Indefinite(s, lang, null);
    }

    /// <summary>
    /// A surface with the definite article, unless it already opens with a determiner, is a name
    /// (title-cased, or a vocab word used mostly title-cased), a number or a date.
    /// </summary>
    public static string DetermineDefinite(string surface, ILanguage lang, Vocab.Vocab? vocab = null, INgramOracle? oracle = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(lang);
        string s = surface.Trim();
        if (NeedsNoDeterminer(s, lang)) return s;
        string first = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (vocab is not null && vocab.TryGetId(first.ToLowerInvariant(), out uint id) && vocab.IsProperNounLike(id))
            return s;
        string article = lang.DefiniteArticle;
        return article.Length == 0 ? s : article + " " + s;
    }

    /// <summary>
    /// The constituency grammar induced from <paramref name="sentences"/>: each sentence is split
    /// into words, dependency-parsed, and the parses compressed into recurring constituents.
    /// </summary>
    public static InducedConstituentGrammar InduceFrom(IReadOnlyList<string> sentences, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        ArgumentNullException.ThrowIfNull(lang);
        var parses = new List<DependencyParse>(sentences.Count);
        foreach (string sentence in sentences)
        {
            var words = lang.SplitWords(sentence);
            if (words.Count == 0) continue;
            parses.Add(DependencyPipeline.Parse(words));
        }
        return DependencyConstituentInducer.Induce(parses);
    }

    // The induced construction that carries every content role of the fact, realized; null when
    // the grammar has none.
    private static string? FromGrammar(InducedConstituentGrammar grammar, IReadOnlyDictionary<string, string> fact, ILanguage lang)
    {
        if (grammar.Rules.Count == 0) return null;
        var selection = TemplateSelector.Select(grammar, fact, lang);
        if (selection is null || selection.DroppedContentRoles.Count > 0) return null;
        return string.IsNullOrWhiteSpace(selection.Text) ? null : selection.Text;
    }

    private static bool NeedsNoDeterminer(string s, ILanguage lang)
    {
        if (s.Length == 0) return true;
        string first = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (lang.DeterminerSurfaces.Contains(first, StringComparer.OrdinalIgnoreCase)) return true;
        if (char.IsUpper(first[0]) || char.IsDigit(first[0])) return true;
        return lang.IsNumericOrTemporalSurface(s);
    }

    private static string Indefinite(string s, ILanguage lang, Func<string, bool>? vocabContains)
    {
        if (NeedsNoDeterminer(s, lang)) return s;
        string article = lang.IndefiniteArticle(s, vocabContains);
        return article.Length == 0 ? s : article + " " + s;
    }

    private static string PrepositionFor(TripleRelation relation, ILanguage lang) => relation switch
    {
        TripleRelation.For => lang.PrepositionForRelationKey("for"),
        TripleRelation.With => lang.PrepositionForRelationKey("with"),
        TripleRelation.About => lang.PrepositionForRelationKey("about"),
        TripleRelation.From => lang.PrepositionForRelationKey("from"),
        TripleRelation.Against => lang.PrepositionForRelationKey("against"),
        TripleRelation.To => lang.PrepositionForRelationKey("to"),
        TripleRelation.AtLoc => lang.PrepositionForRelationKey("locative"),
        TripleRelation.When => lang.PrepositionForRelationKey("temporal"),
        _ => string.Empty,
    };
}
