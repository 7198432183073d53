namespace Brabevex.Engine.Language.English;

/// <summary>
/// The English language bundle. Encapsulates the surface strings the deterministic layer uses
/// to recognise English text.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <summary>
    /// Lowercase base forms compared against text. "expensive" also appears in IncentiveTerms, so a
    /// word can count as both concern and incentive vocabulary.
    /// </summary>
    public IReadOnlyList<string> ConcernTerms { get; } = new[]
    {
        // Nouns.
        "risk", "hazard", "danger", "threat", "harm", "damage", "waste", "accident",
        "disaster", "catastrophe", "contamination", "pollution", "poison", "casualty",
        "fatality", "controversy", "drawback", "downside", "failure", "protest",
        "opposition", "moratorium", "ban", "incident", "backlash", "objection",
        "concern", "criticism", "scandal", "boycott",

        // Derivational morphology: risk -> risky, harm -> harmful.
        "dangerous", "hazardous", "unsafe", "harmful", "toxic", "lethal", "deadly",
        "controversial", "costly", "expensive", "risky", "vulnerable", "catastrophic",
        "unstable", "unreliable",

        // Verb forms.
        "endanger", "threaten", "pollute", "contaminate", "jeopardize", "undermine",
        "worsen", "destroy"
    };

    /// <summary>
    /// "profit" is listed both as noun and verb; a list lookup is unaffected by the repeat.
    /// </summary>
    public IReadOnlyList<string> IncentiveTerms { get; } = new[]
    {
        // Nouns.
        "cost", "price", "expense", "funding", "subsidy", "investment", "profit", "revenue",
        "budget", "tariff", "tax", "capital", "debt", "economy", "wage", "income",
        "demand", "supply", "market", "trade", "competition", "emissions", "incentive",
        "efficiency",

        // Derivational morphology: cost -> costly (covered by ConcernTerms),
        // profit -> profitable, compete -> competitive, afford -> affordable, fund -> funding.
        "economic", "financial", "commercial", "profitable", "competitive", "expensive",
        "cheap", "affordable",

        // Verb forms.
        "fund", "subsidize", "invest", "profit", "compete", "afford", "finance"
    };

    public IReadOnlyList<string> HistoricalOriginVerbs { get; } = new[]
    {
        "found", "establish", "originate", "begin", "commence", "start", "launch", "pioneer",
        "introduce", "initiate", "create", "form", "predate", "precede", "succeed", "emerge"
    };

    public IReadOnlyList<string> NotabilityCues { get; } = new[]
    {
        "known", "famous", "noted", "renowned", "celebrated", "acclaimed", "recognized",
        "recognised", "remembered", "prized", "esteemed", "well-known", "best-known",
        "famed", "reputed"
    };

    /// <summary>
    /// Prepositions that tie a noun to its complement, as in "risk of X" or "threat to Y".
    /// </summary>
    public IReadOnlyList<string> NounComplementPrepositions { get; } = new[]
    {
        "of", "to"
    };

    /// <summary>
    /// Multi-word headings such as "see also" must be compared as a whole line, not word by word.
    /// </summary>
    public IReadOnlyList<string> TrailingSectionHeadings { get; } = new[]
    {
        "references", "notes", "footnotes", "see also", "external links",
        "further reading", "works cited", "bibliography", "selected works",
        "selected bibliography", "publications", "citations", "sources"
    };

    public IReadOnlyList<string> SetTopicLeads { get; } = new[]
    {
        "set the topic to ",
        "change the topic to ",
        "change the subject to ",
        "let's talk about ",
        "let us talk about ",
        "let's switch to ",
        "switch the topic to "
    };

    /// <summary>
    /// "new chat" is a substring of "start a new chat". If these were tested as substrings, the
    /// shorter entry alone would already match the longer phrase.
    /// </summary>
    public IReadOnlyList<string> NewChatPhrases { get; } = new[]
    {
        "start a new chat",
        "start a new conversation",
        "new chat",
        "new conversation",
        "start over",
        "clear the conversation",
        "reset the conversation"
    };

    /// <summary>
    /// Full questions, with no trailing topic, unlike the lead lists.
    /// </summary>
    public IReadOnlyList<string> RecentTopicsPhrases { get; } = new[]
    {
        "what have we talked about",
        "what have we discussed",
        "what have we covered",
        "what topics have we covered",
        "what have we been talking about"
    };

    /// <summary>
    /// The single words "summary" and "recap" are listed besides the full sentences. A message of
    /// just that word still counts as a summary request.
    /// </summary>
    public IReadOnlyList<string> SummaryPhrases { get; } = new[]
    {
        "summarize this chat",
        "summarize this conversation",
        "summarize our chat",
        "summary",
        "recap",
        "recap this chat"
    };

    /// <summary>
    /// Entries end in a space so a prefix test only matches whole words: "tell me about " does not
    /// match "tell me aboutx". "how are " and "how do " also appear in ComparativeRelationalLeads
    /// and the comparative marker lists, so one message can match more than one list.
    /// </summary>
    public IReadOnlyList<string> KnowledgeQueryLeads { get; } = new[]
    {
        "what do you know about ",
        "what can you tell me about ",
        "tell me about ",

        // Pairwise relational aggregate.
        "show me the relationships between ",
        "show me the relationship between ",
        "what is the relationship between ",
        "what's the relationship between ",
        "the relationships between ",
        "the relationship between ",

        // Comparative phrasing.
        "how are ",
        "how do "
    };

    /// <summary>
    /// Each trailer starts with a space so it matches only after a word, never inside one. " have
    /// in common" precedes " in common" so the longer form is found first when tested in order.
    /// </summary>
    public IReadOnlyList<string> KnowledgeQueryTrailers { get; } = new[]
    {
        " have in common", " in common", " related", " connected", " similar", " alike"
    };

    public IReadOnlyList<string> SourceQueryLeads { get; } = new[]
    {
        "what are your sources on ",
        "what are your sources for ",
        "what sources do you have on ",
        "what sources do you have for ",
        "where did you learn about ",
        "where did you read about ",
        "sources for ",
        "sources on "
    };

    /// <summary>
    /// Full phrasings without a topic. SourceQueryLeads covers the forms followed by one.
    /// </summary>
    public IReadOnlyList<string> SourceQueryPhrases { get; } = new[]
    {
        "what are your sources",
        "where did you learn that",
        "where did you learn this",
        "where does that come from",
        "where did you get that",
        "cite your sources"
    };

    /// <summary>
    /// Phrasings that ask for the basis of a claim rather than for its sources. Lead-bearing
    /// entries strip the leading prefix and treat the remainder as the topic ("how do you know
    /// that the sky is blue?").
    /// </summary>
    public IReadOnlyList<string> ProvenanceQueryLeads { get; } = new[]
    {
        "how do you know that ",
        "how do you know ",
        "how would you know ",
        "what makes you say that ",
        "what makes you think that ",
        "what makes you think ",
        "why do you believe that ",
        "why do you believe "
    };

    /// <summary>
    /// These are whole-message phrasings with no trailing space, unlike ProvenanceQueryLeads. "how
    /// do you know" and "how do you know that" are both listed, so a message is recognised whether
    /// or not it ends in "that".
    /// </summary>
    public IReadOnlyList<string> ProvenanceQueryPhrases { get; } = new[]
    {
        "how do you know",
        "how do you know that",
        "how would you know",
        "what makes you say that",
        "says who",
        "what's your evidence",
        "what is your evidence"
    };

    /// <summary>
    /// Prefixes recognised as a *research* command — "find information about X", "research X",
    /// "look up X".
    /// </summary>
    public IReadOnlyList<string> ResearchLeads { get; } = new[]
    {
        "find information about ",
        "find information on ",
        "find out about ",
        "go look up ",
        "go research ",
        "look up ",
        "look into ",
        "research "
    };

    /// <summary>
    /// Prefixes recognised as a *brainstorm* / *deliberate* command — "brainstorm about X",
    /// "think deeply about X", "dig deep on X".
    /// </summary>
    public IReadOnlyList<string> BrainstormLeads { get; } = new[]
    {
        "convene a panel on ",
        "convene a panel about ",
        "brainstorm about ",
        "brainstorm on ",
        "brainstorm ",
        "think deeply about ",
        "think hard about ",
        "dig deep on ",
        "dig deep into "
    };

    /// <summary>
    /// Lead phrases that mark a message as a commitment to remember.
    /// </summary>
    public IReadOnlyList<string> RememberLeads { get; } = new[]
    {
        "please remember that ",
        "make a note that ",
        "keep in mind that ",
        "please remember ",
        "remember that ",
        "keep in mind ",
        "note that ",
        "remember "
    };

    public IReadOnlyList<string> DiscourseMarkers { get; } = new[]
    {
        "also,"
    };

    public IReadOnlyList<string> TopicShiftMarkers { get; } = new[]
    {
        "apart from that,", "beyond all that,", "on a different note,", "in another vein,", "elsewhere,"
    };

    public IReadOnlyList<string> SubordinatingConjunctions { get; } = new[]
    {
        "while", "because", "though", "when", "after"
    };

    /// <summary>
    /// The causal subordinator set.
    /// </summary>
    public IReadOnlyList<string> CausalSubordinators { get; } = new[]
    {
        "because"
    };

    /// <summary>
    /// The causal preposition forms.
    /// </summary>
    public IReadOnlyList<string> CausalPrepositions { get; } = new[]
    {
        "due to", "because of", "owing to"
    };

    public IReadOnlyList<string> IndefiniteArticleSurfaces { get; } = new[]
    {
        "a", "an"
    };

    /// <summary>
    /// Verb-form suffixes that mark finite, gerund and participle verb forms.
    /// </summary>
    public IReadOnlyList<string> VerbFormSuffixes { get; } = new[]
    {
        "ed", "d", "ing", "s"
    };

    public IReadOnlyList<string> ValueDeterminers { get; } = new[]
    {
        "a", "an", "the"
    };

    /// <summary>
    /// Copula verb surfaces.
    /// </summary>
    public IReadOnlyList<string> CopulaVerbs { get; } = new[]
    {
        "is", "was", "are", "were", "be", "am", "been", "being",
        "become", "becomes", "became", "remain", "remains", "remained"
    };

    /// <summary>
    /// Capitalised, unlike most lists, so matching against lowercased text needs a case-insensitive
    /// comparison.
    /// </summary>
    public IReadOnlyList<string> MonthNamesFull { get; } = new[]
    {
        "January", "February", "March", "April", "May", "June", "July",
        "August", "September", "October", "November", "December"
    };

    public IReadOnlyList<string> WeekdayNamesFull { get; } = new[]
    {
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"
    };

    /// <summary>
    /// Preposition forms that introduce a location qualifier.
    /// </summary>
    public IReadOnlyList<string> LocationPrepositions { get; } = new[]
    {
        "at", "of", "in", "from", "near", "on"
    };

    /// <summary>
    /// Determiners skipped when the after-clause's first slot opens with one (e.g. "in the
    /// Sahara" → place up to "Sahara").
    /// </summary>
    public IReadOnlyList<string> LocationDeterminersToSkip { get; } = new[]
    {
        "the", "a", "an"
    };

    /// <summary>
    /// Measurement-unit suffixes recognised as a quantity qualifier.
    /// </summary>
    public IReadOnlyList<string> MeasurementUnits { get; } = new[]
    {
        "km", "kilometers", "kilometres", "m", "meters", "metres",
        "cm", "centimeters", "centimetres", "mm", "millimeters", "millimetres",
        "mi", "miles", "ft", "feet", "in", "inches",
        "kg", "kilograms", "g", "grams",
        "lb", "lbs", "pounds", "oz", "ounces",
        "s", "seconds", "min", "minutes", "hr", "hours", "h", "days", "years", "yrs",
        "K", "C", "F",
        "L", "liters", "litres", "ml", "milliliters", "gal", "gallons",
        "Hz", "kHz", "MHz", "GHz", "W", "kW", "MW", "GW",
        "V", "kV", "A", "mA", "J", "kJ", "MJ", "Pa", "kPa", "atm", "bar", "mol", "moles"
    };

    /// <summary>
    /// Question-word lead-ins that recognise a when-question.
    /// </summary>
    public IReadOnlyList<string> WhenQuestionStarters { get; } = new[]
    {
        "when", "what year", "what date"
    };

    public IReadOnlyList<string> WhereQuestionStarters { get; } = new[]
    {
        "where"
    };

    public IReadOnlyList<string> QuantityQuestionStarters { get; } = new[]
    {
        "how many", "how much", "how far", "how long", "how tall",
        "how heavy", "how fast", "how big", "how old", "how wide",
        "how deep", "how high"
    };

    public IReadOnlyList<string> WhoQuestionStarters { get; } = new[]
    {
        "who", "whose", "whom"
    };

    /// <summary>
    /// Closed-class interrogative function words: WH-determiners and WH-adverbs.
    /// </summary>
    public IReadOnlyList<string> WhInterrogativeWords { get; } = new[]
    {
        "where", "when", "who", "whose", "whom", "what", "which", "why", "how"
    };

    /// <summary>
    /// Relative pronouns recognised as overt relative-clause markers.
    /// </summary>
    public IReadOnlyList<string> RelativePronouns { get; } = new[]
    {
        "who", "whom", "whose", "which", "that", "where", "when", "why"
    };

    /// <summary>
    /// Determiner forms that mark a nominal phrase as definite or indefinite.
    /// </summary>
    public IReadOnlyList<string> DeterminerSurfaces { get; } = new[]
    {
        "the", "a", "an"
    };

    public IReadOnlyList<string> PassiveAgentMarkers { get; } = new[]
    {
        "by"
    };

    /// <summary>
    /// Fixed words used to build a comparison sentence. SharedCopulaPast is past tense "were", so the
    /// generated text is always in the past tense.
    /// </summary>
    public ComparisonConnectives ComparisonConnectives { get; } = new(
        Both: "Both",
        SharedCopulaPast: "were",
        While: "while",
        Also: "also",
        InContrast: "In contrast,",
        ClauseSeparator: ";");

    /// <summary>
    /// Standalone single-letter words a single-question reading drops as orthographic
    /// detritus.
    /// </summary>
    public IReadOnlyList<char> StandaloneLetterWords { get; } = new[] { 'a', 'i' };

    /// <summary>
    /// Third-person pronouns the deterministic layer recognises.
    /// </summary>
    public IReadOnlyList<string> ThirdPersonPronouns { get; } = new[]
    {
        "he", "she", "it", "they"
    };

    /// <summary>
    /// Surface forms that mark an anaphoric reference.
    /// </summary>
    public IReadOnlyList<string> AnaphoricSubjects { get; } = new[]
    {
        "it", "he", "she", "they", "him", "her", "them",
        "that", "this", "these", "those",
        "its", "his", "hers", "their", "theirs",
        "both"
    };

    /// <summary>
    /// Phrases recognised as a deictic *continuation request* — "more", "go on", "elaborate".
    /// </summary>
    public IReadOnlyList<string> ContinuationPhrases { get; } = new[]
    {
        "more", "go on", "continue", "tell me more", "and", "and?", "what else",
        "keep going", "elaborate", "more please", "tell me more about it",
        "tell me more about him", "tell me more about her", "tell me more about them",
        "anything else"
    };

    public IReadOnlyList<string> AnonymousAuthorityWords { get; } = new[]
    {
        "experts", "sources", "critics", "insiders", "observers",
        "analysts", "officials", "everyone", "everybody", "some", "many"
    };

    public IReadOnlyList<string> CertaintyMarkers { get; } = new[]
    {
        "undoubtedly", "unquestionably", "undeniably", "indisputably",
        "everyone knows", "no one can deny", "without a doubt", "beyond dispute"
    };

    public IReadOnlyList<string> ViralFramingMarkers { get; } = new[]
    {
        "shocking", "unbelievable", "jaw-dropping", "sensational",
        "mind-blowing", "you won't believe", "will shock you",
        "they don't want you to know"
    };

    /// <summary>
    /// Leading-edge prefixes that mark an answer phrase as a caveat.
    /// </summary>
    public IReadOnlyList<string> AnswerCaveatPrefixes { get; } = new[]
    {
        "however", "nevertheless", "nonetheless",
        "note that", "note,",
        "this is incomplete", "i don't know", "i do not know",
        "sources conflict"
    };

    /// <summary>
    /// Substring markers that flag an answer phrase as a caveat anywhere within it.
    /// </summary>
    public IReadOnlyList<string> AnswerCaveatSubstrings { get; } = new[]
    {
        "not certain", "sources conflict", "incomplete without"
    };

    /// <summary>
    /// Possessive clitics. The ASCII-apostrophe form is <c>'s</c>; the Unicode
    /// right-single-quotation form is <c>’s</c>. Both are listed so tokenisers that have
    /// already normalised to either glyph match the same surface check.
    /// </summary>
    public IReadOnlyList<string> PossessiveSuffixes { get; } = new[] { "'s", "’s" };

    /// <summary>
    /// Imperative verbs that ask for a comparison when followed by an anaphoric subject
    /// ("List their differences", "Name its differences").
    /// </summary>
    public IReadOnlyList<string> NamingImperatives { get; } = ["name", "list", "give", "mention"];

    /// <summary>
    /// Noun forms that name the contrastive axis ("What is the difference between X and Y?").
    /// </summary>
    public IReadOnlyList<string> DifferenceNominals { get; } = new[] { "difference", "distinction" };

    public IReadOnlyList<string> QuestionWords { get; } = new[]
    {
        "who", "what", "where", "when", "why", "how", "which", "whose"
    };

    public IReadOnlyList<string> CoordinatorWords { get; } = new[]
    {
        "and", "or"
    };

    public IReadOnlyList<string> ComparativeImperativePrefixes { get; } = new[]
    {
        "compare and contrast ", "difference between ", "differentiate ", "contrast ", "compare "
    };

    public IReadOnlyList<string> ComparativePluralAnaphors { get; } = new[]
    {
        "them", "they", "both", "these", "those"
    };

    /// <summary>
    /// These are tested against words in an answer, not against the question. "though" and
    /// "although" are counted as causal markers here too.
    /// </summary>
    public IReadOnlyList<string> CausalMarkers { get; } = new[]
    {
        "because", "since", "owing", "result", "cause", "consequence", "reason",
        "prevent", "fail", "outcome", "thereby", "therefore", "thus", "hence",
        "though", "although", "explains", "explanation", "mechanism", "mechanisms"
    };

    public IReadOnlyList<string> CausalQuestionPrefixes { get; } = new[]
    {
        "what causes ", "what caused ", "how does ", "how do ", "how did ", "how was ",
        "how were ", "why were ", "why was ", "why are ", "why did ", "why does ",
        "why do ", "why is "
    };

    /// <summary>
    /// "cannot" and "can't" are listed separately since tokenising may keep the contraction whole.
    /// The ASCII apostrophe is the only one given.
    /// </summary>
    public IReadOnlyList<string> NegationMarkers { get; } = new[]
    {
        "not", "no", "never", "without", "neither", "nor", "cannot", "can't", "none",
        "unproven", "unrelated", "myth"
    };

    /// <summary>
    /// Lists matching surfaces a caller picks a match from. Longer forms come before their own
    /// prefixes: "what would have happened if " sits ahead of "what would have happened ", and
    /// "could have " ahead of "could ". A caller that takes the first match then strips the whole
    /// lead and leaves no stray word in the topic. The bare "if " and "had " are last for the same
    /// reason.
    /// </summary>
    public IReadOnlyList<string> CounterfactualQuestionPrefixes { get; } = new[]
    {
        "what would have happened if ", "what would happen if ",
        "what would have happened when ", "what would have happened ",
        "how would have ", "how would ", "what would ",
        "what if ", "could have ", "would have ", "might have ",
        "should have ", "could ", "would ", "might ", "should ",
        "suppose ", "imagine if ", "imagine ", "had ", "if "
    };

    /// <summary>
    /// "believ" is a stem, not a word, so it can only match as a prefix or substring ("believe",
    /// "believed", "belief" does not match).
    /// </summary>
    public IReadOnlyList<string> OpinionMarkers { get; } = new[]
    {
        "believ", "argue", "argued", "argues", "think", "thought",
        "view", "views", "claim", "claimed", "reject", "rejected",
        "support", "supported", "favor", "favored", "oppose", "opposed",
        "opinion", "position", "stance", "advocate", "advocated",
        "doubted", "questioned", "famous", "famously", "wrote",
        "stated", "declared"
    };

    /// <summary>
    /// Longer relational leads sit ahead of the short "how ..." forms, but "what is the
    /// relationship between " is listed after "how is ". The shorter, later entry "the relationship
    /// between " is also a suffix of the earlier ones.
    /// </summary>
    public IReadOnlyList<string> ComparativeRelationalLeads { get; } = new[]
    {
        // "What is the difference between X and Y" — wh-fronted comparative.
        "what is the difference between ",
        "what's the difference between ",

        // "In what ways are X and Y different" — wh-fronted relational form.
        "in what ways are ",
        "in what ways do ",
        "in what way are ",
        "in what way do ",

        // "How are X and Y [similar|different|alike]" — wh-fronted relational pair.
        "how are ",
        "how do ",
        "how is ",

        // Multi-hop relational forms.
        "how did ",     // "How did X lead to Y?"
        "how does ",    // "How does electricity lead to entropy?"
        "how was ",    // "How was X created from Y?", "How was X discovered from Y?"

        // Summarize relationship between X and Y
        "summarize the relationship between ",
        "what is the relationship between ",
        "what's the relationship between ",
        "the relationship between "
    };

    /// <summary>
    /// Words between two endpoints, as in "from X to Y".
    /// </summary>
    public IReadOnlyList<string> SeparationConnectors { get; } = new[]
    {
        "from", "to"
    };

    /// <summary>
    /// Similarity/contrast markers in comparative phrasing.
    /// </summary>
    public IReadOnlyList<string> ComparativeAlikeMarkers { get; } = new[]
    {
        " similar", " different", " alike", " comparable", " differ", " compare"
    };

    /// <summary>
    /// " on " and " in " come after " on the ", so the longer axis phrase is found first in order.
    /// </summary>
    public IReadOnlyList<string> ComparativeAxisPhrases { get; } = new[]
    {
        " with respect to ", " with regard to ", " in terms of ",
        " on the ", " as ", " on ", " in "
    };

    /// <summary>
    /// Leading or trailing spaces mark which side of a word must be a boundary: "compare " starts a
    /// phrase, " similar" follows one.
    /// </summary>
    public IReadOnlyList<string> ComparativeCompareMarkers { get; } = new[]
    {
        "compare ", " similar", " alike", " in common",
        "how are ", "what do "
    };

    /// <summary>
    /// Both this list and ComparativeCompareMarkers are checked on one message, so "how do " marks
    /// contrast while "how are " marks comparison.
    /// </summary>
    public IReadOnlyList<string> ComparativeContrastMarkers { get; } = new[]
    {
        "contrast ", " differ", " different", "difference between ",
        "how do ", "what sets ", "what distinguishes "
    };

    /// <summary>
    /// Every lead with "any" sits directly before its form without it. The bare "do you remember "
    /// and "do you know about " come after their longer forms, so those forms are stripped whole.
    /// </summary>
    public IReadOnlyList<string> MetaCoveragePrefixes { get; } = new[]
    {
        "do you have any information about ",
        "do you have information about ",
        "do you have any info about ",
        "do you have info about ",
        "do you have any facts about ",
        "do you have facts about ",
        "do you have any substrate about ",
        "do you have substrate about ",
        "do you have substrate on ",
        "do you have any memory of ",
        "do you have memory of ",
        "do you have memory about ",
        "do you remember anything about ",
        "do you remember ",
        "do you know anything about ",
        "do you know about "
    };

    public IReadOnlyList<string> MetaConfidencePrefixes { get; } = new[]
    {
        "how confident are you about ",
        "how confident are you in ",
        "how sure are you about ",
        "how certain are you about "
    };

    /// <summary>
    /// Order is longest-first within each group: "in the " precedes "in ", "as the " precedes "as
    /// ". The multi-word leads ("in terms of ", "with respect to ") come before the single
    /// prepositions. Without this, a first-match strip of "in terms of cost" would take "in " and
    /// leave "terms of cost". The bare determiners and "of " close the list.
    /// </summary>
    public IReadOnlyList<string> QualifierLeadStrips { get; } = new[]
    {
        "in terms of ", "with respect to ", "with regard to ",
        "as the ", "as a ", "as an ", "as ",
        "on the ", "on a ", "on an ", "on ",
        "in the ", "in a ", "in an ", "in ",
        "for the ", "for a ", "for an ", "for ",
        "by the ", "by a ", "by an ", "by ",
        "the ", "a ", "an ", "of "
    };

    public IReadOnlyList<string> PluralAnaphoricSubjects { get; } = new[]
    {
        "they", "them", "their", "theirs", "these", "those", "both"
    };

    /// <summary>
    /// Copula-complement separators that sit between the subject noun and the predicate
    /// descriptor in an "X is a ..." surface.
    /// </summary>
    public IReadOnlyList<string> CopulaComplementSeparators { get; } = new[]
    {
        " a kind of ", " an kind of ", " a type of ", " a sort of ",
        " an instance of ", " an example of ", " a ", " an "
    };

    /// <summary>
    /// Verb forms that count as compositional predicates.
    /// </summary>
    public IReadOnlyList<string> CompositionVerbs { get; } = new[]
    {
        "include", "contain", "comprise", "consist", "feature"
    };

    /// <summary>
    /// Noun heads whose value type is a count.
    /// </summary>
    public IReadOnlyList<string> SyllableNouns { get; } = new[]
    {
        "syllable", "syllables"
    };

    /// <summary>
    /// Demonstrative surface forms.
    /// </summary>
    public IReadOnlyList<string> Demonstratives { get; } = new[]
    {
        "this", "that", "these", "those"
    };

    /// <summary>
    /// Class-header noun forms the type-keyword resolver recognises.
    /// </summary>
    public IReadOnlyList<string> TopicKinds { get; } = new[]
    {
        "person", "place", "thing", "idea"
    };

    /// <summary>
    /// Query templates for form-example facts. <c>{0}</c> is the compound form ("simile",
    /// "metaphor", "five paragraph essay").
    /// </summary>
    public IReadOnlyList<string> FormExamplesQueryTemplates { get; } = new[]
    {
        "{0} examples", "sample {0}", "example of a {0}"
    };

    /// <summary>
    /// Heading tokens that declare a section's meta-axis.
    /// </summary>
    public IReadOnlyList<string> MetaHeadingWords { get; } = new[]
    {
        "definition", "definitions", "overview", "history", "origin", "origins",
        "etymology", "evolution", "types", "kinds", "variants", "examples",
        "trends", "purpose", "importance", "criticism", "reception"
    };

    public IReadOnlyList<string> FramingHeadingWords { get; } = new[]
    {
        "introduction", "conclusion", "abstract", "summary", "preface",
        "foreword", "epilogue", "body"
    };

    /// <summary>
    /// Single words, so multi-word headings like "see also" or "external links" match here by their
    /// last word.
    /// </summary>
    public IReadOnlyList<string> ChromeHeadingWords { get; } = new[]
    {
        "references", "contents", "see", "notes", "links", "reading",
        "bibliography", "sources", "navigation"
    };
}
