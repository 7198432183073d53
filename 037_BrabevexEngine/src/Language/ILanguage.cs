/*
 * Defines the contract through which the engine reaches every language-specific decision:
 * splitting text, classifying words, recognising question and request shapes, the closed word
 * lists, and the wording of replies. Ten members have no body, and every implementation must
 * supply them. The rest are default interface members, most of which return empty strings, empty
 * lists, false, null or the input unchanged, so a language that does not override them leaves the
 * matching feature inert. Several defaults are built on other members instead of fixed values. The
 * membership predicates scan a list property, the polar leads join a word property with a
 * separator, and a few checks call Classify, SplitWords or ClassifySubordinator. Overriding a list
 * property therefore also changes its paired predicate, while overriding only the predicate leaves
 * the list as it was.
 */
using System.Collections.Frozen;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Compose.Plan;

namespace Brabevex.Engine.Language;

/// <summary>
/// The surface-language layer behind the engine: tokenization, closed-class recognition, the
/// vocabulary tables and the reply wording. Everything beyond the core members has an inert
/// default, so a language implements only what it recognises.
/// </summary>
public interface ILanguage
{
    /// <summary>The lowercase language code ("en", "nl", ...) this implementation serves.</summary>
    string Code { get; }

    /// <summary>Display name, for diagnostics.</summary>
    string Name { get; }

    /// <summary>
    /// Required. The default caveat check relies on it to find the first word of a sentence.
    /// </summary>
    IReadOnlyList<string> SplitWords(string text);
    IReadOnlyList<string> SplitSentences(string text);
    /// <summary>
    /// Required. IsPremodifierCandidate and IsFunctionWord default to answers derived from this
    /// classification, so its results shape both.
    /// </summary>
    OpClass Classify(string surface);
    bool IsSentenceTerminal(string surface);

    /// <summary>
    /// Parse a question prompt's shape, or null when the prompt is not a question.
    /// </summary>
    QuestionShape? ParseQuestion(string prompt);
    /// <summary>
    /// Required. IsCopulaForm scans this list case-insensitively, so its entries decide which
    /// surfaces count as copula forms.
    /// </summary>
    IReadOnlyList<string> CopulaVerbs { get; }
    bool IsPastParticiple(string surface);
    bool IsPresentParticiple(string surface);

    /// <summary>
    /// The sentence-terminator characters of this language's orthography.
    /// &lt;para&gt;Default: <c>. ? !</c>.&lt;/para&gt;
    /// </summary>
    ReadOnlySpan<char> SentenceTerminatorChars => ['.', '?', '!'];

    /// <summary>
    /// True when `c` is one of this language's sentence terminators. Default
    /// scans <see cref="SentenceTerminatorChars"/>.
    /// </summary>
    bool IsSentenceTerminatorChar(char c) => SentenceTerminatorChars.IndexOf(c) >= 0;

    /// <summary>
    /// Trim a trailing run of this language's sentence terminators (and only those) off `text`'s end.
    /// </summary>
    string TrimSentenceTerminators(string text)
    {
        // A null text throws ArgumentNullException instead of being treated as empty.
        System.ArgumentNullException.ThrowIfNull(text);
        // The terminator set is read once before the loop rather than on each character.
        var chars = SentenceTerminatorChars;
        var end = text.Length;
        // Walks backwards over the trailing run only, so terminators inside the text stay. With
        // the default set, "Really?!" stops at 'y' and gives "Really", "Wait... what?" gives
        // "Wait... what", and "..." gives an empty string.
        while (end > 0 && chars.IndexOf(text[end - 1]) >= 0)
        {
            end--;
        }

        // When nothing was trimmed, including for an empty input, the same string instance comes
        // back rather than a substring.
        return end == text.Length ? text : text[..end];
    }

    /// <summary>
    /// The terminator a re-terminated bare answer is given — the head of <see cref="SentenceTerminatorChars"/>.
    /// </summary>
    char DefaultSentenceTerminator => SentenceTerminatorChars[0];

    /// <summary>
    /// Default null for every prompt, so no bare subject is extracted unless a language overrides
    /// it.
    /// </summary>
    string? BareSubjectSurface(string prompt) => null;

    /// <summary>
    /// Split a subject at its last comma into the part before it and the appositive after it, dropping
    /// a leading "the"/"a"/"an" from a multi-word appositive. An appositive of more than four words
    /// (after the article) is not split.
    /// </summary>
    System.ValueTuple<string, string> SplitCommaAppositive(string subjectSurface)
    {
        // A null subject throws rather than returning an empty split.
        System.ArgumentNullException.ThrowIfNull(subjectSurface);
        // Strips only the fixed characters '?', '!' and '.' from the end, independent of
        // SentenceTerminatorChars. A trailing comma is kept.
        var trimmed = subjectSurface.Trim().TrimEnd('?', '!', '.');
        var comma = trimmed.LastIndexOf(',');
        // No comma (index -1), a comma in the first position, or a final comma means there is no
        // appositive, and the trimmed input comes back whole with an empty second part. For
        // "Lyon," the result is ("Lyon,", "").
        if (comma <= 0 || comma >= trimmed.Length - 1)
        {
            return (trimmed, string.Empty);
        }

        // Both halves are trimmed, so "Lyon , a city" gives the halves "Lyon" and "a city" before
        // the article is considered.
        var prefix = trimmed[..comma].Trim();
        var member = trimmed[(comma + 1)..].Trim();
        // Either half empty after trimming also leaves the subject unsplit.
        if (prefix.Length == 0 || member.Length == 0)
        {
            return (trimmed, string.Empty);
        }

        // Words are separated on spaces only, with runs of spaces collapsed. A tab is not a
        // separator.
        var memberWords = member.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var skip = 0;
        // The article is dropped only when at least one word follows it, so "Lyon, the" keeps
        // "the" as the appositive. The comparison ignores case, so "The" and "AN" count as well.
        if (memberWords.Length > 1
            && (memberWords[0].Equals("the", System.StringComparison.OrdinalIgnoreCase)
                || memberWords[0].Equals("a", System.StringComparison.OrdinalIgnoreCase)
                || memberWords[0].Equals("an", System.StringComparison.OrdinalIgnoreCase)))
        {
            skip = 1;
        }

        // The head is rebuilt with single spaces, so extra spacing inside the appositive is
        // normalised.
        var head = string.Join(' ', memberWords[skip..]);
        // The four-word limit counts words after any dropped article. "Lyon, a city in France"
        // splits into ("Lyon", "city in France"), which is three words. "X, the one that came
        // before it" has five words after "the" and comes back unsplit.
        if (head.Length == 0 || memberWords.Length - skip > 4)
        {
            return (trimmed, string.Empty);
        }

        // Only the last comma splits, so any earlier commas and the prefix's inner spacing stay in
        // the first part.
        return (prefix, head);
    }

    /// <summary>
    /// Default null, so no relational-attribute shape is recognised.
    /// </summary>
    RelationalAttributeShape? ParseRelationalAttribute(string prompt) => null;

    /// <summary>
    /// Default null for every prompt. Callers get no stripped form without an override.
    /// </summary>
    string? StripSimpleRegisterMarker(string prompt) => null;

    /// <summary>
    /// The short-answer and sense-correction members default to false, empty text or empty lists,
    /// leaving both features inert.
    /// </summary>
    bool IsPreferShortAnswersStatement(string prompt) => false;
    string PreferShortAnswersAck => string.Empty;
    IReadOnlyList<string> SenseCorrectionLeadPrefixes => Array.Empty<string>();
    IReadOnlyList<string> SenseCorrectionBareNegations => Array.Empty<string>();
    IReadOnlyList<string> SenseCorrectionDeterminerPrefixes => Array.Empty<string>();
    string SenseRepairDescribeTemplate => string.Empty;
    /// <summary>
    /// Default reports Neutral for any prompt, and the next member returns the prompt unchanged, so
    /// affect handling changes nothing until a language overrides them.
    /// </summary>
    UserAffect DetectUserAffect(string prompt) => UserAffect.Neutral;
    string StripAffectMarkers(string prompt) => prompt;
    string AffectFrustrationAck => string.Empty;
    string AffectHumorLead => string.Empty;

    /// <summary>
    /// Default treats no token as any host built-in cue.
    /// </summary>
    bool IsHostBuiltinCue(HostBuiltinCue cue, string token) => false;

    string? NormalizeOrdinalPlace(string token) => null;

    /// <summary>
    /// Default ignores both the kind and the arguments and returns an empty string.
    /// </summary>
    string FormatHostBuiltinAnswer(HostBuiltinAnswer kind, params string[] args) => string.Empty;

    /// <summary>
    /// Default returns null for any token.
    /// </summary>
    string FloorOrdinalToCount(string token) => null!;

    /// <summary>
    /// Default yields an empty string, not null, for any token.
    /// </summary>
    string NormalizeMassUnit(string token) => string.Empty;
    /// <summary>
    /// Write-request recognition is off by default: no shape is parsed and no lead counts as
    /// unambiguous.
    /// </summary>
    WriteRequestShape? ParseWriteRequest(string prompt) => null;
    bool IsUnambiguousWriteLead(string prompt) => false;

    /// <summary>
    /// Default false for every verb, as are the output and causative checks that follow.
    /// </summary>
    bool IsUnambiguousWriteVerb(string verb) => false;

    bool IsProgramOutputVerb(string verb) => false;

    bool IsCausativeDirectiveVerb(string verb) => false;

    /// <summary>
    /// Counts vowel groups in `word` (y counts as a vowel); at least one for a word starting with a letter.
    /// </summary>
    int CountSyllables(string word)
    {
        // Counts runs of consecutive vowels, with y treated as a vowel and case ignored per
        // character. No silent-e rule is applied.
        var vowels = 0;
        var previousVowel = false;
        foreach (var c in word)
        {
            var v = char.ToLowerInvariant(c) is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';
            // A new group starts only on a change from a non-vowel to a vowel, so "queue" is one
            // group and "table" is two ("a", then "e").
            if (v && !previousVowel)
            {
                vowels++;
            }

            previousVowel = v;
        }

        // A word with no vowel group still counts one if it begins with a letter, so "tsk" gives
        // 1. "42" gives 0, and an empty string gives 0 because FirstOrDefault returns '\0'.
        return Math.Max(vowels, char.IsLetter(word.FirstOrDefault()) ? 1 : 0);
    }

    /// <summary>
    /// Default empty list, so no composition verbs are recognised.
    /// </summary>
    IReadOnlyList<string> CompositionVerbs => Array.Empty<string>();

    IReadOnlyList<string> SyllableNouns => Array.Empty<string>();

    IReadOnlyList<string> MetaHeadingWords => Array.Empty<string>();
    /// <summary>
    /// Default empty frozen dictionary, the only use of System.Collections.Frozen in this file.
    /// </summary>
    IReadOnlyDictionary<string, string> KindAnchorNouns => FrozenDictionary<string, string>.Empty;
    string SectionSelfQuestionTemplate => string.Empty;

    IReadOnlyList<string> FramingHeadingWords => Array.Empty<string>();

    IReadOnlyList<string> ChromeHeadingWords => Array.Empty<string>();

    /// <summary>
    /// Default empty list of demonstratives. The quantifier and marker checks below default to
    /// false.
    /// </summary>
    IReadOnlyList<string> Demonstratives => Array.Empty<string>();

    bool IsUniversalQuantifier(string word) => false;

    bool IsPercentMarker(string word) => false;

    bool IsPriorStateGoalMarker(string word) => false;

    bool IsPriorStateGoalBigram(string first, string second) => false;

    /// <summary>
    /// Default 0 for every word.
    /// </summary>
    int ComparativeDirection(string word) => 0;
    bool IsSecondaryDeterminer(string word) => false;
    IReadOnlyList<string> FormExamplesQueryTemplates => Array.Empty<string>();
    IReadOnlyList<string> TopicKinds => Array.Empty<string>();
    string PersonKind => string.Empty;
    string PlaceKind => string.Empty;
    /// <summary>
    /// Default returns the subject unchanged and ignores isPerson and usePast.
    /// </summary>
    string SubjectProbePrompt(string subject, bool isPerson, bool usePast) => subject;
    string? StripWhereLead(string lowerPrompt) => null;
    bool IsWhereTailWord(string word) => false;
    /// <summary>
    /// Default null for every prompt, so no prompt is read as either affirming or denying.
    /// </summary>
    bool? ClassifyAffirmation(string prompt) => null;
    string WriteProposeStructureTemplate => string.Empty;
    string WriteProposeOptionsTemplate => string.Empty;
    string WriteProposalDeclinedTemplate => string.Empty;
    string WriteFormDeclineTemplate => string.Empty;
    string WriteTopicDeclineTemplate => string.Empty;
    /// <summary>
    /// Default treats the whole phrase as its own head word.
    /// </summary>
    string HeadWordOf(string phrase) => phrase;
    /// <summary>
    /// Quantitative question parsing is off by default.
    /// </summary>
    QuantitativeShape? ParseQuantitativeQuestion(string prompt) => null;
    string TimeNoun => string.Empty;
    string GenericPersonNoun => string.Empty;
    string AgentSubject => string.Empty;
    bool IsAgentIdentityQuery(string prompt) => false;
    bool IsAgentCapabilityQuery(string prompt) => false;
    string? RewriteAgentReference(string prompt) => null;
    bool IsFirstOrSecondPersonPron(string word) => false;
    bool IsLexicalizedGerundNoun(string word) => false;
    bool IsTemporalNoun(string word) => false;
    bool IsPartitiveNoun(string word) => false;
    bool IsMeronymHeadNoun(string word) => false;
    bool IsAgentRoleNoun(string word) => false;
    bool IsRelationalComplement(string modifierSegment) => false;
    string PartitiveKind(string kind, string of) => string.Empty;
    IReadOnlyList<string> SeparationConnectors => Array.Empty<string>();
    /// <summary>
    /// Default null, so no word is read as a number.
    /// </summary>
    double? NumberWordValue(string word) => null;

    /// <summary>
    /// Default ignores the dimension and prints the raw SI value with invariant culture, so 1500.5
    /// becomes "1500.5" whatever the machine's culture.
    /// </summary>
    string HumanQuantity(Brabevex.Engine.Reason.Quantities.Dimension dim, double siValue) =>
        siValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Default returns the verb unchanged.
    /// </summary>
    string GerundOf(string verb) => verb;

    /// <summary>
    /// Default null, so no unit surface is normalised.
    /// </summary>
    string? NormalizeUnit(string surface) => null;

    /// <summary>
    /// Default prints the seconds with invariant culture plus " s", so 90 gives "90 s" and 0.5
    /// gives "0.5 s".
    /// </summary>
    string HumanDuration(double seconds) => seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";

    string DistanceNoun => string.Empty;

    string SpeedNoun => string.Empty;

    /// <summary>
    /// Default null for every degree word.
    /// </summary>
    Dimension? DegreeDimension(string degreeWord) => null;

    /// <summary>
    /// Default gives DistanceNoun for every travel kind, so overriding DistanceNoun alone also
    /// changes this.
    /// </summary>
    string TravelAxisNoun(TravelGoalKind kind) => DistanceNoun;

    string RateSelfQuestionTemplate => string.Empty;

    string RateSelfQuestionNoAgentTemplate => string.Empty;

    string LengthSelfQuestion(TravelGoalKind kind, string targetPhrase, string originPhrase) => string.Empty;
    /// <summary>
    /// Default returns the target phrase and ignores the kind and origin.
    /// </summary>
    string TravelGoalPhrase(TravelGoalKind kind, string targetPhrase, string originPhrase) => targetPhrase;

    string TravelAssumptionSuffix(string gerund, string verb, string goalPhrase) => string.Empty;

    /// <summary>
    /// Default renders nothing, and the steps, label, operands, result and suffix are ignored.
    /// </summary>
    string RenderQuantitativeAnswer(System.Collections.Generic.IReadOnlyList<(string Question, string Answer)> steps, string mathLabel, string operands, string result, string suffix) => string.Empty;

    /// <summary>
    /// Gap and assumption renderings also default to empty strings.
    /// </summary>
    string RenderQuantitativeGap(string haveQuestion, string haveAnswer, string missing) => string.Empty;
    string RenderQuantitativeAssumption(string assumption, string gerund, string goalPhrase, string result) => string.Empty;

    /// <summary>
    /// Default null, so no word acts as a multiplier.
    /// </summary>
    double? NumberWordMultiplier(string word) => null;

    double? UnitFractionValue(string word) => null;

    /// <summary>
    /// Default denominator is 0 for every word.
    /// </summary>
    int FractionDenominator(string word) => 0;

    bool IsCurrencySymbol(string token) => false;

    bool IsRatioMarker(string word) => false;

    /// <summary>
    /// Stopword, auxiliary and remainder-cue checks default to false.
    /// </summary>
    bool IsExtractionStopword(string word) => false;
    bool IsQuestionAuxiliary(string word) => false;
    bool IsRemainderCue(string word) => false;
    bool MentionsRemainderCue(string lowerText) => false;
    (int Index, int Length, string? Hint) LastQuantityInterrogative(string lowerText) => (-1, 0, null);
    bool IsHourUnit(string word) => false;
    bool IsAdditiveDeterminer(string word) => false;
    bool IsRatePreposition(string word) => false;
    bool IsScaleComparisonMarker(string word) => false;
    bool IsOrderingPreposition(string word) => false;
    bool IsPathBoundaryNoun(string word) => false;
    /// <summary>
    /// Default subunit counts are 0 for any pair.
    /// </summary>
    double TemporalSubunitCount(string subunit, string span) => 0d;
    double UnitSubunitCount(string subunit, string span) => 0d;
    /// <summary>
    /// Default returns the word itself as its canonical name.
    /// </summary>
    string CanonicalUnitName(string word) => word;
    bool IsMeridiemMarker(string word) => false;
    string? DaypartPeriodOf(string word) => null;
    bool IsDimensionSeparator(string word) => false;
    double CollectiveNumeralCount(string word) => 0d;
    (string Numerator, string Denominator)? RateAbbreviation(string word) => null;
    bool IsSpanSourcePreposition(string word) => false;
    bool IsSpanGoalPreposition(string word) => false;
    /// <summary>
    /// Default is -1 for any surface and meridiem, unlike the 0 returned by the subunit counts
    /// above.
    /// </summary>
    double ClockHourOfDay(string surface, string meridiem) => -1d;
    string? DimensionAxisOf(string word) => null;
    bool IsAverageGoalMarker(string word) => false;
    bool IsContainmentPreposition(string word) => false;
    bool IsSpecificityMarker(string word) => false;
    bool IsDistributiveAdverb(string word) => false;
    bool IsDistributiveQuantifier(string word) => false;
    bool IsComitativeMarker(string surface) => false;

    /// <summary>
    /// Empty template by default. The name and determiner lists below also default to empty.
    /// </summary>
    string DegreeFactTemplate => string.Empty;
    IReadOnlyList<string> ValueDeterminers => Array.Empty<string>();
    IReadOnlyList<string> MonthNamesFull => Array.Empty<string>();
    IReadOnlyList<string> WeekdayNamesFull => Array.Empty<string>();
    IReadOnlyList<string> LocationPrepositions => Array.Empty<string>();
    IReadOnlyList<string> LocationDeterminersToSkip => Array.Empty<string>();
    IReadOnlyList<string> DeterminerSurfaces => Array.Empty<string>();
    IReadOnlyList<string> PassiveAgentMarkers => Array.Empty<string>();

    /// <summary>
    /// The default scans PassiveAgentMarkers, so a language can override only that list and get
    /// this check with it.
    /// </summary>
    bool IsPassiveAgentMarker(string surface)
    {
        // Null or empty input is false without scanning.
        if (string.IsNullOrEmpty(surface))
        {
            return false;
        }

        foreach (var marker in PassiveAgentMarkers)
        {
            // Ordinal case-insensitive whole-string match. With "by" in the list, "BY" matches but
            // "bypass" does not.
            if (marker.Equals(surface, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The type is named with its namespace because the property has the same name as its type.
    /// </summary>
    ComparisonConnectives ComparisonConnectives => Brabevex.Engine.Language.ComparisonConnectives.Empty;
    string PluralizeNoun(string noun) => noun;
    /// <summary>
    /// Delegates to PluralizeNoun, so overriding that one method changes both.
    /// </summary>
    string PluralizeKnownSingular(string noun) => PluralizeNoun(noun);

    /// <summary>
    /// Null or whitespace-only input is returned as it is. Anything else is trimmed before
    /// pluralising, so " cat " is passed as "cat".
    /// </summary>
    string PluralizeSharedKindComplement(string surface) =>
        string.IsNullOrWhiteSpace(surface) ? surface : PluralizeNoun(surface.Trim());

    /// <summary>
    /// Default empty string. The vocabulary callback is ignored.
    /// </summary>
    string IndefiniteArticle(string word, Func<string, bool>? vocabContains = null) => string.Empty;
    bool IsMassNoun(string word) => false;
    string DefinitionNamedEntitySubject(string subject) => subject;
    /// <summary>
    /// Default accepts exactly the words Classify labels Adjective.
    /// </summary>
    bool IsPremodifierCandidate(string word) => Classify(word) == OpClass.Adjective;
    int? PremodifierMorphologyBand(string word) => null;

    /// <summary>
    /// The default wording is fixed English text: " a planet " becomes "that is a planet", and null
    /// or whitespace gives an empty string.
    /// </summary>
    string RestrictiveKindRelative(string indefiniteKindNp) =>
        string.IsNullOrWhiteSpace(indefiniteKindNp) ? string.Empty : "that is " + indefiniteKindNp.Trim();

    /// <summary>
    /// Scans RelativePronouns. Null or empty input is false.
    /// </summary>
    bool IsRelativePronoun(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }

        // The word is lowercased before an already case-insensitive comparison, so list entries
        // match in any case.
        var lower = word.ToLowerInvariant();
        foreach (var pronoun in RelativePronouns)
        {
            if (pronoun.Equals(lower, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes one leading entry of DeterminerSurfaces when the surface has at least two words.
    /// </summary>
    string StripLeadingDeterminer(string surface)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(surface))
        {
            return surface;
        }

        // Leading whitespace is skipped only to find the first word.
        var trimmed = surface.TrimStart();
        var space = trimmed.IndexOf(' ');
        // A single word, with no space after trimming, is never stripped even if it is a
        // determiner. The original untrimmed surface is returned.
        if (space <= 0)
        {
            return surface;
        }

        // The first word is compared whole and case-insensitively. With "the" in
        // DeterminerSurfaces, "  The red car" gives "red car", while "There car" is unchanged.
        var first = trimmed[..space];
        foreach (var determiner in DeterminerSurfaces)
        {
            if (first.Equals(determiner, StringComparison.OrdinalIgnoreCase))
            {
                // A match returns everything after the first space, taken from the trimmed text.
                return trimmed[(space + 1)..];
            }
        }

        // No match returns the original surface, including any leading whitespace.
        return surface;
    }

    /// <summary>
    /// Default returns the sentence unchanged, and the span lists below default to empty.
    /// </summary>
    string StripDirectQuotes(string sentence) => sentence;
    IReadOnlyList<string> QuotedTitleSpans(string sentence) => Array.Empty<string>();
    IReadOnlyList<string> MeasurementUnits => Array.Empty<string>();
    IReadOnlyList<string> WhenQuestionStarters => Array.Empty<string>();
    IReadOnlyList<string> WhereQuestionStarters => Array.Empty<string>();
    IReadOnlyList<string> QuantityQuestionStarters => Array.Empty<string>();
    IReadOnlyList<string> WhoQuestionStarters => Array.Empty<string>();
    IReadOnlyList<string> WhInterrogativeWords => Array.Empty<string>();
    bool IsAdverbForm(string surface) => false;
    bool IsAliasingParticiple(string surface) => false;
    bool IsAttributionVerb(string surface) => false;
    bool IsDualUseDescribeVerb(string surface) => false;
    /// <summary>
    /// Default finds no figurative spans.
    /// </summary>
    IReadOnlyList<string> FigurativeQuotedSpans(string sentence) => Array.Empty<string>();
    bool IsEquivalencePreposition(string surface) => false;
    bool IsAccompanimentPreposition(string surface) => false;
    bool IntroducesWhatItHolds(string mark) => false;
    bool IsPurposePreposition(string surface) => false;
    bool IsCollectionNoun(string word) => false;
    bool IsEventNoun(string word) => false;
    bool IsDeviceNoun(string word) => false;
    bool IsSamenessAdjective(string word) => false;
    bool IsTemporalSubordinator(string word) => false;
    bool IsAdditiveVerb(string word) => false;
    bool IsKeepingVerb(string word) => false;
    bool IsMarkingVerb(string word) => false;
    bool IsSelectiveInterrogative(string word) => false;
    bool IsExistentialQuantifier(string word) => false;
    bool IsStoredDataNoun(string word) => false;
    bool IsSafetyWord(string word) => false;
    bool IsSharingVerb(string word) => false;
    bool IsPrintingVerb(string word) => false;
    bool IsOtherPersonWord(string word) => false;
    bool IsTallyingVerb(string word) => false;
    bool IsTrackingVerb(string word) => false;
    bool IsImperativeActVerb(string word) => false;
    bool IsCapabilityTalkVerb(string word) => false;
    string? ExcessRemainder(string word) => null;
    bool IsRepetitionNoun(string word) => false;
    bool IsPrivativePreposition(string word) => false;
    bool IsNamingNoun(string word) => false;
    bool IsLocativePreposition(string surface) => false;
    bool IsTemporalPreposition(string surface) => false;
    bool IsMembershipPreposition(string surface) => false;
    bool IsAmbiguousLocativePreposition(string surface) => false;
    bool IsTopicPreposition(string surface) => false;
    /// <summary>
    /// Default false for every phrase.
    /// </summary>
    bool IsLikelyPlaceName(string phrase) => false;
    /// <summary>
    /// Default finds no relation for any preposition. The reverse lookup below gives an empty
    /// preposition.
    /// </summary>
    string? PrepositionRelation(string surface) => null;
    string PrepositionForRelationKey(string relationKey) => string.Empty;
    string CausalObliqueConnective => string.Empty;
    bool IsTemporalSurface(string surface) => false;
    bool IsNumericOrTemporalSurface(string surface) => false;
    IReadOnlyList<string> PossessiveSuffixes => Array.Empty<string>();
    /// <summary>
    /// Default null for every possessive.
    /// </summary>
    string? PronominalOwnerOf(string possessive) => null;
    string SingularizeNoun(string noun) => noun;
    /// <summary>
    /// The overload with a vocabulary callback ignores it and defers to the single-argument form,
    /// so overriding that form covers both.
    /// </summary>
    string SingularizeNoun(string noun, Func<string, bool> vocabContains) => SingularizeNoun(noun);
    /// <summary>
    /// Both degree checks default to false regardless of the callback.
    /// </summary>
    bool IsSuperlative(string word, Func<string, bool> isKnownWord) => false;
    bool IsComparative(string word, Func<string, bool> isKnownWord) => false;
    bool IsComparativeParticle(string word) => false;
    bool IsSizeComparative(string word) => false;
    bool IsRoomWord(string word) => false;
    bool IsAgeAdjective(string word) => false;
    bool IsBirthEventCue(string cue) => false;
    bool IsDeathEventCue(string cue) => false;
    bool IsOrdinal(string word) => false;
    /// <summary>
    /// Default null for every preposition and word pair.
    /// </summary>
    string? QuantityHedgePhrase(string prep, string word) => null;
    bool IsTruthQualifier(string word) => false;
    IReadOnlyList<string> NamingImperatives => Array.Empty<string>();
    bool IsGenericFrequencyAdverb(string word) => false;
    bool IsPluralCopula(string word) => false;
    /// <summary>
    /// Default false for every subject, so no subject takes plural agreement.
    /// </summary>
    bool TakesPluralAgreement(string subject) => false;
    string NamedNeedDeclineTemplate => string.Empty;
    string NeedStatedCountTemplate => string.Empty;
    string NeedStatedExtremeTemplate => string.Empty;
    string NeedLinkedMemberTemplate => string.Empty;
    string NeedStatedClaimTemplate => string.Empty;
    string NeedDatedLifeTemplate => string.Empty;
    string NeedProjectionTemplate => string.Empty;
    IReadOnlyList<string> DifferenceNominals => Array.Empty<string>();
    bool IsTemporalDeixis(string word) => false;
    bool IsPersonInterrogative(string word) => false;
    string NeedDifferenceTemplate => string.Empty;
    string NeedCompareTemplate => string.Empty;
    string NeedScopePhraseTemplate => string.Empty;
    string NeedStatedValuesTemplate => string.Empty;
    string CountNeedQueryTemplate => string.Empty;
    string OtherSenseNoteTemplate => string.Empty;
    string OtherSenseNoteBareTemplate => string.Empty;
    /// <summary>
    /// Default null. The vocabulary callback is not consulted.
    /// </summary>
    string? LemmatizeVerb(string surface, Func<string, bool> vocabContains) => null;
    string PastTense(string lemma) => lemma;
    string PresentTenseThirdPerson(string lemma) => lemma;
    /// <summary>
    /// Builds the copula by tensing the lemma "be": PastTense when past, otherwise
    /// PresentTenseThirdPerson. The plural flag is ignored. With the identity defaults, the result
    /// is "be" either way.
    /// </summary>
    string CopulaFor(bool past, bool plural = false) => past ? PastTense("be") : PresentTenseThirdPerson("be");
    string EpistemicHedgeWord => "";
    string BareCopula => "";
    bool IsSimpleCoordinator(string word) => false;
    bool IsWantingVerb(string word) => false;
    bool IsInformationCarryingVerb(string word) => false;
    bool IsPossessionVerb(string word) => false;
    bool IsTakingAwayVerb(string word) => false;
    bool IsNamingVerb(string word) => false;
    bool IsExclusiveAdverb(string word) => false;
    bool IsUndoingVerb(string word) => false;
    bool IsViewingVerb(string word) => false;
    bool IsHidingVerb(string word) => false;
    bool IsListWord(string word) => false;
    bool IsRestoringAdverb(string word) => false;
    bool IsSearchingVerb(string word) => false;
    bool IsFirstPositionWord(string word) => false;
    bool IsLastPositionWord(string word) => false;
    bool IsBeginningVerb(string word) => false;
    bool IsCharacterWord(string word) => false;
    bool IsFirstPersonSubjectPronoun(string word) => false;
    bool IsFirstPersonPossessive(string word) => false;
    bool IsDefiniteDeterminer(string word) => false;
    bool IsLikelyVerb(string word) => false;
    bool IsLikelyGerund(string word, Func<string, bool> vocabContains) => false;
    bool KeepAsAdjective(string word) => false;
    bool IsLikelyAdverb(string word) => false;
    /// <summary>
    /// Default never capitalises, and the neighbouring words are ignored.
    /// </summary>
    bool ShouldCapitalizeAsName(string surface, string previous, string next) => false;
    bool IsClauseTakingVerb(string word) => false;

    /// <summary>
    /// Scans CopulaVerbs case-insensitively.
    /// </summary>
    bool IsCopulaForm(string surface)
    {
        // Unlike the list predicates below, a null surface throws here instead of giving false. An
        // empty surface is simply compared.
        System.ArgumentNullException.ThrowIfNull(surface);
        foreach (var copula in CopulaVerbs)
        {
            if (string.Equals(copula, surface, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    bool IsTaxonomicHedge(string word) => false;
    string? PossessiveBase(string word) => null;
    bool IsLinkingCopula(string surface) => false;
    IReadOnlyList<string> RelativePronouns => Array.Empty<string>();
    /// <summary>
    /// Default empty chunk patterns.
    /// </summary>
    IReadOnlyList<ChunkPattern> ChunkPatterns => Array.Empty<ChunkPattern>();
    IReadOnlyList<string> DiscourseMarkers => Array.Empty<string>();
    IReadOnlyList<string> TopicShiftMarkers => Array.Empty<string>();
    IReadOnlyList<string> SubordinatingConjunctions => Array.Empty<string>();
    /// <summary>
    /// Default None for every introducer, which also keeps the concessive branch of the caveat
    /// check off.
    /// </summary>
    SubordKind ClassifySubordinator(string introducer) => SubordKind.None;
    /// <summary>
    /// Default null for every gender, and the reverse lookup gives Unknown.
    /// </summary>
    string? SubjectPronounForGender(Gender gender) => null;
    Gender PronounGenderOf(string surface) => Gender.Unknown;
    string CoordinatingConjunction => string.Empty;
    bool IsDiscourseClaimFiller(string stem) => false;
    IReadOnlyList<string> CausalVerbs => Array.Empty<string>();
    IReadOnlyList<string> CausalSubordinators => Array.Empty<string>();
    IReadOnlyList<string> CausalPrepositions => Array.Empty<string>();
    /// <summary>
    /// Takes the first entry of CausalVerbs, so the order of that list decides this lemma. It is
    /// empty when the list is empty.
    /// </summary>
    string CausalEdgeVerbLemma => CausalVerbs.Count > 0 ? CausalVerbs[0] : string.Empty;
    string PredicateProbeAuxiliary => string.Empty;
    IReadOnlyList<string> ConcernTerms => Array.Empty<string>();

    /// <summary>
    /// Same scan as the other list predicates, over ConcernTerms. Null or empty input is false.
    /// </summary>
    bool IsConcernTerm(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }

        foreach (var term in ConcernTerms)
        {
            if (term.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    IReadOnlyList<string> IncentiveTerms => Array.Empty<string>();

    /// <summary>
    /// Scans IncentiveTerms in the same way, so overriding the list is enough.
    /// </summary>
    bool IsIncentiveTerm(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }

        foreach (var term in IncentiveTerms)
        {
            if (term.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    IReadOnlyList<string> HistoricalOriginVerbs => Array.Empty<string>();

    /// <summary>
    /// Whole-string, case-insensitive match against HistoricalOriginVerbs, so an inflected form
    /// absent from that list does not match.
    /// </summary>
    bool IsHistoricalOriginVerb(string verbLemma)
    {
        if (string.IsNullOrEmpty(verbLemma))
        {
            return false;
        }

        foreach (var verb in HistoricalOriginVerbs)
        {
            if (verb.Equals(verbLemma, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    IReadOnlyList<string> NotabilityCues => Array.Empty<string>();

    /// <summary>
    /// Membership in NotabilityCues, case-insensitive. Null or empty input is false.
    /// </summary>
    bool IsNotabilityCue(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }

        foreach (var cue in NotabilityCues)
        {
            if (cue.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    IReadOnlyList<string> NounComplementPrepositions => Array.Empty<string>();
    /// <summary>
    /// Shell-noun and category checks default to false.
    /// </summary>
    bool IsAbstractShellNoun(string noun) => false;
    bool IsBroaderCategory(string broader, string narrower) => false;

    /// <summary>
    /// Membership in NounComplementPrepositions. A multi-word entry matches only an identical
    /// multi-word argument.
    /// </summary>
    bool IsNounComplementPreposition(string prep)
    {
        if (string.IsNullOrEmpty(prep))
        {
            return false;
        }

        foreach (var preposition in NounComplementPrepositions)
        {
            if (preposition.Equals(prep, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    IReadOnlyList<string> PerceptionControlVerbs => Array.Empty<string>();

    /// <summary>
    /// Membership in PerceptionControlVerbs, under the same rules.
    /// </summary>
    bool IsPerceptionControlVerb(string verbLemma)
    {
        if (string.IsNullOrEmpty(verbLemma))
        {
            return false;
        }

        foreach (var verb in PerceptionControlVerbs)
        {
            if (verb.Equals(verbLemma, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the same CausalVerbs list that supplies CausalEdgeVerbLemma, so changing that list
    /// affects both.
    /// </summary>
    bool IsCausalVerb(string verbLemma)
    {
        if (string.IsNullOrEmpty(verbLemma))
        {
            return false;
        }

        foreach (var verb in CausalVerbs)
        {
            if (verb.Equals(verbLemma, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    bool IsAssertiveReportingVerb(string verbLemma) => false;
    /// <summary>
    /// Default false for any relation and cue.
    /// </summary>
    bool IsFunctionalPredicate(TripleRelation relation, string cue) => false;
    string BirthEventCue => string.Empty;
    string DeathEventCue => string.Empty;
    bool PastFormCoincidesWithBase(string verbSurface) => false;
    /// <summary>
    /// Default empty for every lens.
    /// </summary>
    IReadOnlyList<string> LensQueryTemplates(string lensId) => Array.Empty<string>();
    string CounterfactualGapTemplate => string.Empty;
    bool IsCapabilityQuery(string prompt) => false;
    /// <summary>
    /// Default renders no report for any gap list.
    /// </summary>
    string CapabilityReport(IReadOnlyList<(string Kind, int Count)> gaps) => string.Empty;
    string CapabilityGapAcknowledgedSuffix => string.Empty;
    string CapabilityGapGenericDecline => string.Empty;
    string AnalogyGapDecline => string.Empty;
    string PlanningGapDecline => string.Empty;
    string PlanStepGapNote => string.Empty;
    string ToolBuildOfferTemplate => string.Empty;
    string ToolBuildDeclinedTemplate => string.Empty;
    string ToolBuildProgressDetail => string.Empty;
    string ToolBuildReviewTemplate => string.Empty;
    string ToolBuildReviewDeclinedTemplate => string.Empty;
    string ToolBuildLiveConfirmation => string.Empty;
    string AnswerRejectedAck => string.Empty;
    /// <summary>
    /// Tool listing and lifecycle parsing default to false or null.
    /// </summary>
    bool IsToolListQuery(string prompt) => false;
    bool ToolListIncludeDeactivated(string prompt) => false;
    string? ParseToolDeleteTarget(string prompt) => null;
    string? ParseToolDeactivateTarget(string prompt) => null;
    string? ParseToolReactivateTarget(string prompt) => null;
    string ToolLifecycleUnavailable => string.Empty;
    string ToolListEmpty => string.Empty;
    string ToolDeleteConfirmTemplate => string.Empty;
    string ToolDeleteBuiltInDeclineTemplate => string.Empty;
    string ToolDeactivateBuiltInSuffix => string.Empty;
    string ToolLifecycleUnknownTemplate => string.Empty;
    (string A, string B, string C)? ParseProportionalAnalogy(string prompt) => null;
    /// <summary>
    /// Plan goal, intervention and counterfactual parsing default to null.
    /// </summary>
    string? ParsePlanGoal(string prompt) => null;
    (string Cause, string? Effect)? ParseIntervention(string prompt) => null;
    string? ParseCounterfactual(string prompt) => null;
    bool IsCodeStructureQuery(string prompt) => false;
    /// <summary>
    /// Default null, and IsCodeStructureQuery above is likewise false.
    /// </summary>
    CodeStructureQuery? ParseCodeStructureQuery(string prompt) => null;
    bool IsToolInvokeQuery(string prompt) => false;
    string? ParseToolInvokeTarget(string prompt) => null;
    string ToolInvokeConfirmationTemplate => string.Empty;
    string ToolInvokeDeclinedTemplate => string.Empty;
    string ToolInvokeConfirmYesLabel => string.Empty;
    string ToolInvokeConfirmNoLabel => string.Empty;
    /// <summary>
    /// Command phrase lists and acknowledgements default to empty.
    /// </summary>
    IReadOnlyList<string> SetTopicLeads => Array.Empty<string>();
    IReadOnlyList<string> NewChatPhrases => Array.Empty<string>();
    IReadOnlyList<string> RecentTopicsPhrases => Array.Empty<string>();
    string CommandNewChatAck => string.Empty;
    string CommandTopicAck => string.Empty;
    string CommandTopicsEmpty => string.Empty;
    string CommandTopicsList => string.Empty;
    IReadOnlyList<string> SummaryPhrases => Array.Empty<string>();
    string CommandSummaryEmpty => string.Empty;
    string CommandSummary => string.Empty;
    IReadOnlyList<string> KnowledgeQueryLeads => Array.Empty<string>();
    IReadOnlyList<string> KnowledgeQueryTrailers => Array.Empty<string>();
    string CommandWhatDoYouKnowEmpty => string.Empty;
    string CommandCommonThread => string.Empty;
    string CommandNoCommonThread => string.Empty;
    string CommandConnectionLead => string.Empty;
    IReadOnlyList<string> SourceQueryLeads => Array.Empty<string>();
    IReadOnlyList<string> SourceQueryPhrases => Array.Empty<string>();
    IReadOnlyList<string> AnonymousAuthorityWords => Array.Empty<string>();
    bool IsHearsayReportingVerb(string word) => false;
    IReadOnlyList<string> CertaintyMarkers => Array.Empty<string>();
    IReadOnlyList<string> ViralFramingMarkers => Array.Empty<string>();
    IReadOnlyList<string> AnswerCaveatPrefixes => Array.Empty<string>();
    IReadOnlyList<string> AnswerCaveatSubstrings => Array.Empty<string>();

    /// <summary>
    /// Runs three tests in order, and the first hit wins: a lowercase prefix, a lowercase
    /// substring, then a concessive or adversative first word.
    /// </summary>
    bool IsAnswerCaveatCue(string sentence)
    {
        // Null, empty or whitespace-only sentences are never caveats.
        if (string.IsNullOrWhiteSpace(sentence))
        {
            return false;
        }

        var trimmed = sentence.Trim();
        // Entries are compared ordinally against lowercased text, so only lowercase entries in
        // AnswerCaveatPrefixes and AnswerCaveatSubstrings can ever match.
        var lower = trimmed.ToLowerInvariant();
        foreach (var prefix in AnswerCaveatPrefixes)
        {
            // Empty entries are skipped because StartsWith with an empty prefix is true for every
            // sentence.
            if (prefix.Length > 0 && lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        foreach (var fragment in AnswerCaveatSubstrings)
        {
            // Empty fragments are skipped for the same reason with Contains.
            if (fragment.Length > 0 && lower.Contains(fragment, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Splitting uses the trimmed text in its original case, so the first-word checks see the
        // word as written.
        var words = SplitWords(trimmed);
        // A sentence that yields no words is not a caveat.
        if (words.Count == 0)
        {
            return false;
        }

        var first = words[0];
        // With the defaults (None from ClassifySubordinator, false from IsAdversativeCoordinator),
        // this last test is always false.
        return ClassifySubordinator(first) == SubordKind.Concessive || IsAdversativeCoordinator(first);
    }

    IReadOnlyList<string> ProvenanceQueryLeads => Array.Empty<string>();
    IReadOnlyList<string> ProvenanceQueryPhrases => Array.Empty<string>();
    string CommandSourcesNoSubject => string.Empty;
    string CommandSourcesEmpty => string.Empty;
    string CommandSourcesLead => string.Empty;
    IReadOnlyList<string> ResearchLeads => Array.Empty<string>();
    string CommandResearchNoSubject => string.Empty;
    string CommandResearchUnavailable => string.Empty;
    string CommandResearchNothing => string.Empty;
    IReadOnlyList<string> BrainstormLeads => Array.Empty<string>();
    string CommandBrainstormNoSubject => string.Empty;
    string CommandBrainstormEmpty => string.Empty;
    string CommandBrainstormAmbiguous => string.Empty;
    string CommandAdminOnly => string.Empty;
    string CommandConfirmGeneric => string.Empty;
    string CommandConfirmCancelled => string.Empty;
    string CommandForgetNoSubject => string.Empty;
    string CommandForgetEmpty => string.Empty;
    string CommandForgetDone => string.Empty;
    IReadOnlyList<string> RememberLeads => Array.Empty<string>();
    string CommandRememberNoFact => string.Empty;
    string CommandRememberNothing => string.Empty;
    string CommandRememberDone => string.Empty;
    /// <summary>
    /// Default empty for every gender.
    /// </summary>
    string PossessiveDeterminerForGender(Gender gender) => string.Empty;
    bool IsBarePossessiveHead(string word) => false;
    bool IsTopicAnchorStopword(string word) => false;
    /// <summary>
    /// Unlike most text members, these three default to fixed, non-empty English messages.
    /// </summary>
    string InsightSectionLabel => "Brabevex' insights";
    string InsightsReenabledMessage => "Got it — showing Brabevex' insights again.";
    string InsightsDisabledMessage => "Ok, use the /insights command to activate it again in the future.";
    /// <summary>
    /// Default takes the word's Classify class and asks that class's IsFunction extension.
    /// </summary>
    bool IsFunctionWord(string word) => Classify(word).IsFunction();
    string DefiniteArticle => string.Empty;
    /// <summary>
    /// Defaults to "a" for every word, while IndefiniteArticle above defaults to an empty string.
    /// </summary>
    string IndefiniteArticleFor(string word) => "a";
    bool IsIndefiniteArticle(string token) => false;
    IReadOnlyList<string> IndefiniteArticleSurfaces => Array.Empty<string>();
    bool IsLikelyPluralNoun(string word, Func<string, bool> vocabContains) => false;
    bool IsPluralNoun(string word) => false;
    bool IsNameParticle(string word) => false;
    bool IsModalAux(string word) => false;
    /// <summary>
    /// Default None for every word. The deontic lookup below behaves the same way.
    /// </summary>
    ModalForce ModalForceOf(string word) => ModalForce.None;
    bool IsEpistemicHedge(string word) => false;
    bool CapitalMarksProperNoun => false;
    DeonticForce DeonticForceOf(string word) => DeonticForce.None;
    bool IsNormativeSectionNoun(string word) => false;
    /// <summary>
    /// Matches NegationMarkers case-insensitively through LINQ Contains. With the empty default, no
    /// word negates a clause.
    /// </summary>
    bool IsClauseNegator(string word) => NegationMarkers.Contains(word, StringComparer.OrdinalIgnoreCase);
    bool IsEvaluativeDeonticPredicate(string word) => false;
    bool IsDeonticSubject(string word) => false;
    bool IsLikelihoodWord(string word) => false;
    bool IsChromeSentence(string sentence) => false;
    /// <summary>
    /// Default null, so no lead text is rejected as a meta article.
    /// </summary>
    RejectReason? DetectMetaArticle(string leadText) => null;
    bool IsStaticLocationPrep(string prep) => false;
    bool IsSpatialPrep(string word) => false;
    bool IsInterrogativePron(string word) => false;
    bool IsIdentityInterrogative(string word) => false;
    bool IsPlaceInterrogative(string word) => false;
    bool IsReasonInterrogative(string word) => false;
    bool IsChangingVerb(string word) => false;
    bool IsWrongnessWord(string word) => false;
    bool IsCorrectnessWord(string word) => false;
    bool IsMeaningVerb(string word) => false;
    bool IsAbilityModal(string word) => false;
    bool IsOriginVerb(string word) => false;
    bool IsRequestingVerb(string word) => false;
    bool IsFirstPersonPronoun(string word) => false;
    bool IsProprietorshipVerb(string word) => false;
    bool IsScreenWord(string word) => false;
    bool IsAnaphoricThirdPersonPron(string word) => false;
    bool IsProFormNoun(string word) => false;
    bool IsExpletivePronoun(string word) => false;
    bool IsThirdPersonPluralPron(string word) => false;
    IReadOnlyList<string> CopulaComplementSeparators => Array.Empty<string>();
    string PlanIntro => string.Empty;
    string PlanContextHeader => string.Empty;
    string PlanGoalsHeader => string.Empty;
    string PlanTopicHeader => string.Empty;
    string PlanResearchHeader => string.Empty;
    string PlanResearchClose => string.Empty;
    string PlanNoSubstrate => string.Empty;
    string FlatTopicIntro => string.Empty;
    string FlatTopicSeparator => string.Empty;
    bool IsTemporalHeadNoun(string word) => false;
    bool IsEtymologicalSourcePhrase(string phrase) => false;
    bool IsInfinitiveMarker(string word) => false;
    IReadOnlyList<string> TrailingSectionHeadings => Array.Empty<string>();
    string AssumingYouMeanTemplate => string.Empty;
    string DidYouMeanTemplate => string.Empty;
    IReadOnlyList<string> MetaCoveragePrefixes => Array.Empty<string>();
    IReadOnlyList<string> MetaConfidencePrefixes => Array.Empty<string>();
    string? DeverbalVerbOf(string noun) => null;
    /// <summary>
    /// Default matches only the verb itself, as a one-element list.
    /// </summary>
    IReadOnlyList<string> VerbMatchForms(string verb) => [verb];
    IReadOnlyList<string> VerbFormSuffixes => Array.Empty<string>();
    IReadOnlyList<char> StandaloneLetterWords => Array.Empty<char>();
    IReadOnlyList<string> ThirdPersonPronouns => Array.Empty<string>();
    IReadOnlyList<string> AnaphoricSubjects => Array.Empty<string>();
    IReadOnlyList<string> ContinuationPhrases => Array.Empty<string>();
    /// <summary>
    /// Default list holds just the term.
    /// </summary>
    IReadOnlyList<string> RelationSynonyms(string term) => new[] { term };
    /// <summary>
    /// Default template bank is empty.
    /// </summary>
    Brabevex.Engine.Compose.Bank.Bank BuildTemplateBank() => Brabevex.Engine.Compose.Bank.Bank.Empty();
    IReadOnlyList<string> QuestionWords => Array.Empty<string>();
    IReadOnlyList<string> CoordinatorWords => Array.Empty<string>();
    IReadOnlyList<string> ComparativeImperativePrefixes => Array.Empty<string>();
    IReadOnlyList<string> ComparativePluralAnaphors => Array.Empty<string>();
    IReadOnlyList<string> CausalMarkers => Array.Empty<string>();
    IReadOnlyList<string> CausalQuestionPrefixes => Array.Empty<string>();
    string CausalNoExplanationTemplate => string.Empty;
    string CorrelationNotCausationTemplate => string.Empty;
    string NoEstablishedLinkTemplate => string.Empty;
    string MixedEvidenceTemplate => string.Empty;
    /// <summary>
    /// The list behind IsClauseNegator.
    /// </summary>
    IReadOnlyList<string> NegationMarkers => Array.Empty<string>();
    bool IsNegationCancellingFocusParticle(string word) => false;
    /// <summary>
    /// Also consulted by IsAnswerCaveatCue for a sentence's first word.
    /// </summary>
    bool IsAdversativeCoordinator(string word) => false;
    IReadOnlyList<string> CounterfactualQuestionPrefixes => Array.Empty<string>();
    string CounterfactualHedgeTemplate => string.Empty;
    IReadOnlyList<string> OpinionMarkers => Array.Empty<string>();
    IReadOnlyList<string> ComparativeRelationalLeads => Array.Empty<string>();
    IReadOnlyList<string> ComparativeAlikeMarkers => Array.Empty<string>();
    IReadOnlyList<string> ComparativeAxisPhrases => Array.Empty<string>();
    IReadOnlyList<string> ComparativeCompareMarkers => Array.Empty<string>();
    IReadOnlyList<string> ComparativeContrastMarkers => Array.Empty<string>();
    string PossessiveMarker => string.Empty;
    IReadOnlyList<string> QualifierLeadStrips => Array.Empty<string>();
    IReadOnlyList<string> PluralAnaphoricSubjects => Array.Empty<string>();

    bool IsPolarYesNoAux(string word) => false;

    /// <summary>The acknowledgement words of a polar answer. Empty default keeps the language inert.</summary>
    string PolarYesWord => string.Empty;

    /// <summary>See <see cref="PolarYesWord"/>.</summary>
    string PolarNoWord => string.Empty;

    /// <summary>See <see cref="PolarYesWord"/>.</summary>
    string PolarUsuallyWord => string.Empty;

    /// <summary>The separator between the acknowledgement word and the reasoning text.</summary>
    string PolarLeadSeparator => " — ";

    /// <summary>
    /// An empty label turns off both the reasoning suffix and the reasoning clause below.
    /// </summary>
    string PolarReasoningLabel => string.Empty;

    string PolarKindIdentityTemplate => string.Empty;
    string PolarKindDenialTemplate => string.Empty;
    string PolarKindIsATemplate => string.Empty;
    string PolarNotAllTemplate => string.Empty;
    string PolarPresentCopula => string.Empty;
    string PolarPresentNegCopula => string.Empty;

    string PolarCompareTemplate => string.Empty;

    string ModalNecessaryTemplate => string.Empty;

    string ModalTypicalNotNecessaryTemplate => string.Empty;

    string ModalInstanceNotNecessaryTemplate => string.Empty;

    string ModalPossibleTemplate => string.Empty;

    string DeonticNoNormTemplate => string.Empty;

    string DeonticObligationTemplate => string.Empty;

    string DeonticProhibitionTemplate => string.Empty;

    string DeonticPermissionTemplate => string.Empty;

    string MetaMemoryNoneTemplate => string.Empty;

    string MetaMemoryYesTemplate => string.Empty;

    /// <summary>The acknowledgement word followed by <see cref="PolarLeadSeparator"/>, or empty when the word is empty.</summary>
    string PolarAffirmLead => PolarYesWord.Length == 0 ? string.Empty : $"{PolarYesWord}{PolarLeadSeparator}";
    /// <summary>
    /// Same pattern as the affirm lead: an empty word gives an empty lead. With PolarNoWord "No"
    /// and the default separator, the lead is "No — ".
    /// </summary>
    string PolarDenyLead => PolarNoWord.Length == 0 ? string.Empty : $"{PolarNoWord}{PolarLeadSeparator}";
    /// <summary>
    /// The hedged lead follows the same rule with PolarUsuallyWord.
    /// </summary>
    string PolarUsuallyLead => PolarUsuallyWord.Length == 0 ? string.Empty : $"{PolarUsuallyWord}{PolarLeadSeparator}";

    /// <summary>
    /// Picks the affirm or deny lead. Both are empty under the defaults.
    /// </summary>
    string FormatPolarLead(bool affirmed) => affirmed ? PolarAffirmLead : PolarDenyLead;

    /// <summary>The affirm lead at confidence 0.8 and above, the "usually" lead below it.</summary>
    string FormatPolarHedgeLead(double confidence) => confidence >= 0.8 ? PolarAffirmLead : PolarUsuallyLead;

    /// <summary>
    /// With the label "Because" this gives " Because:", and the clause form below gives ".
    /// Because:".
    /// </summary>
    string PolarReasoningSuffix => PolarReasoningLabel.Length == 0 ? string.Empty : $" {PolarReasoningLabel}:";

    string PolarReasoningClause => PolarReasoningLabel.Length == 0 ? string.Empty : ". " + PolarReasoningLabel + ":";

    /// <summary>
    /// Default false for every surface.
    /// </summary>
    bool IsNaturalLanguageName(string surface) => false;

    bool IsJunkKindAppositionHead(string head) => false;
    bool IsMetaTaxonomicKindHop(string head) => false;

    /// <summary>Each relative pronoun as ", pronoun " and " pronoun ", lowercased.</summary>
    IReadOnlyList<string> DanglingRelativeMarkers
    {
        // Builds a fresh list on each read, with two markers per non-blank pronoun.
        get
        {
            var pronouns = RelativePronouns;
            // No pronouns gives an empty array instead of an empty list.
            if (pronouns.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Capacity assumes two markers per pronoun. Blank entries add nothing.
            var markers = new List<string>(pronouns.Count * 2);
            foreach (var pronoun in pronouns)
            {
                if (string.IsNullOrWhiteSpace(pronoun))
                {
                    continue;
                }

                // Entries are trimmed and lowercased, so ["Which ", "who"] gives ", which ", "
                // which ", ", who ", " who ".
                var lower = pronoun.Trim().ToLowerInvariant();
                markers.Add(", " + lower + " ");
                // For each pronoun, the comma form is added before the bare form.
                markers.Add(" " + lower + " ");
            }

            return markers;
        }
    }
}
