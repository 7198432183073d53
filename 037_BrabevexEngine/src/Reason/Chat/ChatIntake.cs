using System.Globalization;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.IntentIr;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Chat;

/// <summary>
/// Pure chat-intake layer — classifies each user turn (intent, facts, goals) and corrects
/// modal-verb POS tags. Free of I/O: callers supply the vocab / compound / entity / n-gram / language
/// substrate on a <see cref="Context"/>. Parsing, word splitting and pronoun tests all route off
/// <see cref="Context.Language"/>.
/// </summary>
public static class ChatIntake
{
    /// <summary>
    /// The substrate the intake layer reads from. <see cref="Context.Language"/> is the linguistic-content model —
    /// parsing and word-class tests route off it. <see cref="Context.Grammar"/> is the optional grammatical triple
    /// store that declarative chat triples are promoted into; a caller with no grammar store leaves it null.
    /// </summary>
    public sealed record Context(Brabevex.Engine.Vocab.Vocab Vocab, CompoundStore Compounds, EntityStore Entities, NgramOracle NgramOracle,
        ILanguage Language, Brabevex.Engine.Substrate.GrammarTriples.Store? Grammar = null);

    /// <summary>
    /// Per-turn intake result. <see cref="Facts"/> are declarative
    /// <see cref="Intent.Fact"/> readings (what the user asserts), <see cref="Goals"/>
    /// are <see cref="Intent.Goal"/> readings (what the user wants).
    /// </summary>
    public sealed record IntakeResult(Intent Intent, IReadOnlyList<UserFact> Facts, IReadOnlyList<UserFact> Goals);

    /// <summary>
    /// Frequency threshold for spelling autocorrect: a learned word at or above this count is treated as a
    /// real word rather than a near-miss of another word.
    /// </summary>
    public const ulong AutocorrectMinFreq = 50;

    /// <summary>Minimum word length for spelling autocorrect — see <see cref="AutocorrectMinFreq"/>. Shorter
    /// words are mostly closed-class tokens and are left alone.</summary>
    public const int AutocorrectMinLen = 4;

    /// <summary>
    /// Intake every sentence of <paramref name="text"/> in order: the language decides the sentence split;
    /// an input the language does not split into sentences is a single utterance. Blank pieces contribute nothing.
    /// </summary>
    public static IReadOnlyList<IntakeResult> IntakeMessage(Context ctx, Session session, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        if (trimmed.Length == 0) return Array.Empty<IntakeResult>();

        var sentences = ctx.Language.SplitSentences(trimmed);
        // If the language returns no sentences, the whole trimmed text is taken as one sentence,
        // so non-blank input always yields at least one piece to consider.
        var pieces = sentences.Count > 0 ? (IReadOnlyList<string>)sentences : new[] { trimmed };
        var results = new List<IntakeResult>(pieces.Count);
        foreach (var piece in pieces)
            if (piece.Trim().Length > 0) results.Add(IntakeTurn(ctx, session, piece));
        return results;
    }

    /// <summary>
    /// The highest-ranked intent across a set of per-sentence intakes — Request over Query over Goal over Fact
    /// over Ack.
    /// </summary>
    public static Intent TopIntent(IReadOnlyList<IntakeResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // Ack and any unlisted intent share the lowest rank, so an empty list or a list of only
        // acknowledgements yields Ack; on a tie the first result seen wins.
        static int Rank(Intent intent) => intent switch
        {
            Intent.Request => 5, Intent.Query => 4, Intent.Goal => 3, Intent.Fact => 2, _ => 1,
        };
        var top = Intent.Ack;
        foreach (var rec in results)
            if (Rank(rec.Intent) > Rank(top)) top = rec.Intent;
        return top;
    }

    /// <summary>
    /// Classify and record one turn. Extracts the turn's triples once and fans them out: Fact / Goal turns
    /// record <see cref="UserFact"/>s into the session and the returned <see cref="IntakeResult"/>; declarative
    /// assertions (see <see cref="LooksLikeDeclarativeAssertion"/>) update the session's anaphora anchor and,
    /// unless the turn is a Goal, are promoted into the grammar store. Multi-sentence messages go through
    /// <see cref="IntakeMessage"/>, which splits first.
    /// </summary>
    public static IntakeResult IntakeTurn(Context ctx, Session session, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(text);

        // Runs before classification because it may re-tag vocab words as Verb, which changes what
        // ClassifyIntent sees for the same text (for example a modal followed by an unknown word).
        CorrectModalVerbs(ctx, text);
        var turnIntent = ClassifyIntent(ctx, text);
        int turnIndex = session.Turns.Count;
        // The turn is recorded before any early return, so every non-throwing call appends exactly
        // one Turn and turnIndex equals its position in session.Turns.
        session.Turns.Add(new Turn { Index = turnIndex, Intent = turnIntent.Tag(), Prompt = text });

        bool factBearing = turnIntent is Intent.Fact or Intent.Goal;
        bool declaration = LooksLikeDeclarativeAssertion(ctx, text);
        // Questions, requests and acknowledgements that do not read as declarations skip triple
        // extraction altogether and return empty fact and goal lists.
        if (!factBearing && !declaration)
            return new IntakeResult(turnIntent, Array.Empty<UserFact>(), Array.Empty<UserFact>());
        var extracted = ExtractTriples(ctx, text);
        if (extracted.Count == 0)
            return new IntakeResult(turnIntent, Array.Empty<UserFact>(), Array.Empty<UserFact>());

        var facts = new List<UserFact>();
        var goals = new List<UserFact>();
        // A declarative Goal turn still pins the anaphora anchor below, but its triples are never
        // promoted; a null list also means no grammar store, so the promotion step is skipped
        // entirely.
        List<Triple>? promotable = declaration && turnIntent != Intent.Goal && ctx.Grammar is not null
            ? new List<Triple>()
            : null;
        foreach (var t in extracted)
        {
            string subject = RewriteToUser(t.Subject.Surface, ctx.Language);
            string? obj = t.Object?.Surface;
            // Goal-class turns have their wanting verb normalized to "wants".
            var (norm, normVerb) = NormalizeGoalVerb(turnIntent, t.Verb, ctx.Language);
            string verb = normVerb;
            // A possession triple with no verb surface reads back as "have".
            if (string.IsNullOrWhiteSpace(verb) && t.Relation == TripleRelation.Has)
                verb = "have";

            // A leading quantity in the object slot ("1907 payment") is a modifier of the referent, not the
            // referent itself: peel it off the object into the fact's modifiers.
            List<string> modifiers = t.Modifiers.Count > 0 ? [.. t.Modifiers] : [];
            // Only the object slot is peeled; a quantity leading the subject stays in the subject
            // and is then kept out of the anaphora anchor by IsStableAnaphoraAnchor.
            if (obj is not null && TryPeelLeadingQuantity(obj, out string qtyToken, out string remainder))
            {
                obj = remainder;
                // A quantity already present among the triple's modifiers is not added twice; a
                // new one goes first so it reads before the other modifiers.
                if (!modifiers.Exists(m => string.Equals(m, qtyToken, StringComparison.OrdinalIgnoreCase)))
                    modifiers.Insert(0, qtyToken);
            }
            // Drop clauses with no object, no modifiers and no information-carrying verb.
            if (obj is null && modifiers.Count == 0 && !ctx.Language.IsInformationCarryingVerb(verb))
                continue;

            // Declarations about a concrete, non-user, non-pronoun subject pin the anaphora anchor and are
            // collected for promotion into the grammar store.
            if (declaration && !string.IsNullOrWhiteSpace(subject)
                && !string.Equals(subject, "user", StringComparison.OrdinalIgnoreCase)
                && !ctx.Language.IsAnaphoricThirdPersonPron(subject.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]))
            {
                // Unstable subjects such as "15 mi" or a bare number are still promoted below, but
                // they never replace the last resolved subject or enter the recent topics.
                if (IsStableAnaphoraAnchor(subject))
                {
                    session.LastResolvedSubject = subject;
                    session.PushRecentTopic(subject);
                }

                promotable?.Add(t);
            }

            // Fact AND Goal turns only; one record per clause.
            if (factBearing)
            {
                var fact = new UserFact(turnIndex, norm, subject, verb, obj, modifiers);
                // The list is chosen by the normalized intent, and NormalizeGoalVerb keeps the
                // turn's own class, so on a Goal turn every clause goes to goals, even one whose
                // verb is not a wanting verb.
                if (fact.Intent == Intent.Goal) goals.Add(fact); else facts.Add(fact);
                session.RecordUserFact(fact);
            }
        }

        // The grammar store is checked again here even though promotable is only created when it
        // is present.
        if (promotable is not null && promotable.Count > 0 && ctx.Grammar is not null)
        {
            UserFactPromoter.Promote(ctx.Grammar, promotable, ctx.Language);
        }

        return new IntakeResult(turnIntent, facts, goals);
    }

    /// <summary>
    /// Turn → triple read-out of <paramref name="text"/> on the Context's substrate.
    /// </summary>
    public static IReadOnlyList<Triple> ExtractTriples(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);
        return PromptRead.ExtractTriples(new Brabevex.Engine.Reason.IntentIr.PromptRead.Context(ctx.Language, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.NgramOracle), text);
    }

    /// <summary>
    /// Referential-quality gate for the anaphora anchor. A bare number (optionally with a trailing '.', ',' or ';')
    /// or a subject containing a measure unit ("$1907" fragments, "15 mi", "3 hours") is unstable; any other
    /// non-blank subject qualifies.
    /// </summary>
    internal static bool IsStableAnaphoraAnchor(string subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var anchor = subject.Trim();
        if (anchor.Length == 0) return false;

        // A trailing sentence period on an otherwise plain numeric subject does not make it a referent.
        if (double.TryParse(anchor.TrimEnd('.', ',', ';'), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
        var lower = anchor.ToLowerInvariant();

        // Tests the whole subject first so attached forms such as "15km" or "2.5h" are caught,
        // since they contain no separator and the token split below would not find them.
        if (LooksLikeMeasureFragment(lower)) return false;

        // Splitting on '-' and '/' also catches forms such as "15-minute" and "km/h"; any unit
        // word anywhere in the subject disqualifies it.
        foreach (var unitToken in lower.Split([' ', '-', '/'], StringSplitOptions.RemoveEmptyEntries))
            if (IsMeasureUnitToken(unitToken)) return false;

        return true;
    }

    /// <summary>
    /// A whole-slot lower-cased measure fragment: either a unit token itself or a number with an attached unit
    /// ("15km", "2.5h").
    /// </summary>
    private static bool LooksLikeMeasureFragment(string lower)
    {
        if (IsMeasureUnitToken(lower)) return true;
        if (lower.Length >= 2 && char.IsAsciiDigit(lower[0]))
        {
            int i = 0; bool sawDot = false;
            while (i < lower.Length)
            {
                char ch = lower[i];
                if (char.IsAsciiDigit(ch)) { i++; continue; }
                if (ch is '.' && !sawDot) { sawDot = true; i++; continue; }
                break;
            }
            // Requires at least one leading digit and a non-empty suffix; for "2.5h" the scan
            // stops at index 3 and the suffix "h" is a unit. A second dot ends the scan, so
            // "1.2.3km" checks ".3km" and fails.
            if (i > 0 && i < lower.Length && IsMeasureUnitToken(lower[i..])) return true;
        }
        return false;
    }

    /// <summary>Closed-set measure-unit recognition: time, distance, volume and weight units, their abbreviations,
    /// and the fraction words "half", "third" and "quarter".</summary>
    private static bool IsMeasureUnitToken(string token) => token switch
    {
        // — measure-unit nouns —
        "minute" or "minutes" or "hour" or "hours" or "second" or "seconds" or
        "mile" or "miles" or "meter" or "meters" or "metre" or "metres" or
        "kilometer" or "kilometre" or "kilometers" or "kilometres" or "liter" or "liters" or "litre" or "litres" or
        "gallon" or "gallons" or "kg" or "g" or "m" or "h" or
        // — fractions of a unit ("half hour", "a quarter mile") —
        "half" or "third" or "quarter" or
        // — abbreviations that act as units ("15 mins", "3 sec", "5 mph") —
        "min" or "mins" or "sec" or "secs" or "hr" or "hrs" or "mph" or "kph" or "kmh" or
        "lbs" or "lb" or "oz" or "cm" or "mm" or "km" => true,
        _ => false,
    };

    /// <summary>
    /// Intake-side guard: does the text look like a declarative assertion? Rejects text ending in '?',
    /// a leading polar yes/no auxiliary in an utterance of three or more words, and a leading interrogative pronoun.
    /// </summary>
    internal static bool LooksLikeDeclarativeAssertion(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        if (trimmed.Length == 0) return false;
        if (trimmed.EndsWith('?')) return false;

        var words = ctx.Language.SplitWords(trimmed);
        if (words.Count == 0) return false;

        var w0 = words[0].ToLowerInvariant().TrimEnd('?', '!', '.');
        // A polar auxiliary opening a one- or two-word utterance (such as "Can I") is not treated
        // as a question here, matching the same threshold in ClassifyIntent.
        if (ctx.Language.IsPolarYesNoAux(w0) && words.Count >= 3) return false;
        if (ctx.Language.IsInterrogativePron(w0)) return false;

        return true;
    }

    /// <summary>
    /// Intent classification. Rules: blank → Ack; trailing '?' → Query; first word is an interrogative pronoun,
    /// or a polar yes/no auxiliary opening three or more words → Query. A known first word that is a Verb, a
    /// modal Aux, or an ambiguous content word with a verb form followed by more words → Request; an unknown first
    /// word that is a modal → Request. Otherwise a goal signal → Goal; no verb, auxiliary, copula or possession
    /// word anywhere → Query; else Fact.
    /// </summary>
    public static Intent ClassifyIntent(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        if (trimmed.Length == 0) return Intent.Ack;
        // A trailing '?' decides Query before any vocab lookup, so even a question that opens with
        // a verb is never a Request.
        if (trimmed.EndsWith('?')) return Intent.Query;

        var words = ctx.Language.SplitWords(trimmed);
        if (words.Count == 0) return Intent.Ack;

        var w0 = words[0].ToLowerInvariant().TrimEnd('?', '!', '.');

        if (ctx.Language.IsInterrogativePron(w0)) return Intent.Query;
        if (ctx.Language.IsPolarYesNoAux(w0) && words.Count >= 3) return Intent.Query;

        if (ctx.Vocab.TryGetId(w0, out uint id))
        {
            var cls = ctx.Vocab.Class(id);
            switch (cls)
            {
                // These classes open statements as well as commands, so they fall through to the
                // goal and verb checks.
                case OpClass.ProperNoun:
                case OpClass.Adverb:
                case OpClass.Det:
                case OpClass.Prep:
                case OpClass.Pron:
                    break;

                case OpClass.Verb:
                    return Intent.Request;

                case OpClass.Aux:
                    if (ctx.Language.IsModalAux(w0)) return Intent.Request;
                    break;

                case OpClass.Unknown:
                case OpClass.CommonNoun:
                case OpClass.Adjective:
                    // A content word opening on a known verb form, followed by more words, is an imperative
                    // ("swim 28 miles").
                    if (ctx.Vocab.IsVerbForm(id) && words.Count >= 2) return Intent.Request;
                    break;
            }
        }
        else
        {
            // Words missing from the vocab can still be recognized as modals through the language
            // model.
            if (ctx.Language.IsModalAux(w0)) return Intent.Request;
        }

        // Goal check before the verb/auxiliary scan so the goal signal is not shadowed by it.
        if (SentenceExpressesGoal(ctx, trimmed))
            return Intent.Goal;

        bool hasVerbOrAux = false;
        foreach (var w in words)
        {
            var wl = w.ToLowerInvariant().TrimEnd('?', '!', '.');
            if (ctx.Language.IsPossessionVerb(wl) || ctx.Language.IsCopulaForm(wl)
                || ctx.Language.IsModalAux(wl) || ctx.Language.IsPolarYesNoAux(wl))
            { hasVerbOrAux = true; break; }
            if (ctx.Vocab.TryGetId(wl, out uint wid))
            {
                var cls = ctx.Vocab.Class(wid);
                if (cls == OpClass.Verb || cls == OpClass.Aux) { hasVerbOrAux = true; break; }
            }
        }
        // A message with no verb, auxiliary, copula or possession word, such as a bare noun
        // phrase, is read as a query rather than a fact.
        if (!hasVerbOrAux) return Intent.Query;

        return Intent.Fact;
    }

    /// <summary>
    /// Does this text carry a Goal signal? Scans every word — as written and, when it is in the vocabulary, its
    /// lemma — for <see cref="ILanguage.IsWantingVerb"/>.
    /// </summary>
    public static bool SentenceExpressesGoal(Context ctx, string text)
    {
        foreach (var word in ctx.Language.SplitWords(text))
        {
            var lower = word.ToLowerInvariant();
            if (ctx.Language.IsWantingVerb(lower)) return true;
            if (ctx.Vocab.TryGetId(lower, out uint id))
            {
                string lemma = ctx.Vocab.Lemma(id);
                // The lemma check lets inflected forms match, for example "wanted" through "want";
                // an empty lemma is skipped.
                if (lemma.Length > 0 && ctx.Language.IsWantingVerb(lemma)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Re-tags insecurely classified words (Unknown / Adverb / Adjective) as Verb in the vocab when:
    ///   • the previous word is a modal auxiliary, or
    ///   • the previous word is a subject marker (proper noun / pronoun) and the next word is an object marker.
    /// Idempotent — runs each turn. Words not already in the vocab are left alone.
    /// </summary>
    public static void CorrectModalVerbs(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        var rawTokens = ctx.Language.SplitWords(text);
        var tokens = new List<(string Lower, OpClass Cls)>(rawTokens.Count);
        foreach (var rt in rawTokens)
        {
            // Words are looked up in lower case but are not stripped of punctuation, unlike in
            // ClassifyIntent, so "run." is a separate lookup from "run".
            var lower = rt.ToLowerInvariant();
            var cls = ctx.Vocab.TryGetId(lower, out uint id) ? ctx.Vocab.Class(id) : OpClass.Unknown;
            tokens.Add((lower, cls));
        }

        for (int i = 0; i < tokens.Count; i++)
        {
            var (lower, cls) = tokens[i];
            // Nouns, proper nouns, verbs and other firmly classified words are never re-tagged.
            bool classInsecure = cls is OpClass.Unknown or OpClass.Adverb or OpClass.Adjective;
            if (!classInsecure) continue;

            // Case 1: modal aux at i-1 → assume verb.
            if (i > 0 && tokens[i - 1].Cls == OpClass.Aux && ctx.Language.IsModalAux(tokens[i - 1].Lower))
            {
                if (ctx.Vocab.TryGetId(lower, out var vid))
                    ctx.Vocab.SetClass(vid, OpClass.Verb);
                continue;
            }

            // Case 2: subject marker at i-1 and object marker at i+1 → this word is the predicate.
            bool subjectAhead = i > 0 && IsSubjectMarker(tokens[i - 1].Cls);
            // Despite its name, this flag checks for an object marker (Det, Aux or Adjective)
            // after the word, as in "Sam runs the...".
            bool copulaAhead = i + 1 < tokens.Count && IsObjectMarker(tokens[i + 1].Cls);
            if (subjectAhead && copulaAhead)
            {
                if (ctx.Vocab.TryGetId(lower, out var vid))
                    ctx.Vocab.SetClass(vid, OpClass.Verb);
            }
        }
    }

    private static bool IsSubjectMarker(OpClass cls) => cls is OpClass.ProperNoun or OpClass.Pron;
    private static bool IsObjectMarker(OpClass cls) => cls is OpClass.Det or OpClass.Aux or OpClass.Adjective;

    /// <summary>Edit-distance-at-most-one test — delegates to
    /// <see cref="IntentIr.SubstrateSpelling.EditDistanceAtMostOne"/>.</summary>
    public static bool EditDistanceAtMostOne(string a, string b)
        => SubstrateSpelling.EditDistanceAtMostOne(a, b);

    /// <summary>
    /// Substrate-grounded spelling correction of <paramref name="word"/>: delegates to
    /// <see cref="IntentIr.SubstrateSpelling.Autocorrect"/> over the Context's vocab and n-gram oracle and returns
    /// the corrected vocab id, or null.
    /// </summary>
    public static uint? SubstrateAutocorrect(Context ctx, string word)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return SubstrateSpelling.Autocorrect(new SubstrateSpelling.Context(ctx.Vocab, ctx.NgramOracle), word);
    }

    /// <summary>
    /// Rewrite first-person references in a subject surface to "user": a bare first-person subject pronoun or
    /// possessive becomes "user"; inside a longer surface, first-person subject pronouns become a single "user",
    /// first-person possessives are dropped, and leading/trailing coordinators are removed. An empty result is "user".
    /// </summary>
    public static string RewriteToUser(string surface, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(language);
        var lower = surface.ToLowerInvariant();
        string[] parts = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A surface with no words comes back as given, not as "user".
        if (parts.Length == 0) return surface;

        string trimmed = lower.Trim();
        // A whole first-person surface such as "I" or "my" is mapped straight to "user" before the
        // word-by-word rewrite.
        if (language.IsFirstPersonSubjectPronoun(trimmed) || language.IsFirstPersonPossessive(trimmed)) return "user";

        var remapped = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            if (language.IsFirstPersonSubjectPronoun(p))
            {
                // Several first-person pronouns collapse into one "user", so "me and I" becomes
                // "user and" and the trailing coordinator is then removed.
                if (!remapped.Contains("user")) remapped.Add("user");
            }
            else if (language.IsFirstPersonPossessive(p))
            {
                continue;
            }
            else if (language.IsSimpleCoordinator(p))
            {
                // A coordinator at the start is dropped, so "my and Sam" keeps only "sam"; the
                // output is lower-cased.
                if (remapped.Count > 0) remapped.Add(p);
            }
            else
            {
                remapped.Add(p);
            }
        }

        while (remapped.Count > 0 && language.IsSimpleCoordinator(remapped[^1])) remapped.RemoveAt(remapped.Count - 1);
        if (remapped.Count == 0) return "user";
        return string.Join(' ', remapped);
    }

    /// <summary>
    /// If <paramref name="objectSurface"/> begins with an optionally signed numeric run followed by whitespace and
    /// further content ("1907 payment", "2 kibbles"), splits it into the quantity token and the remainder. ',' and
    /// '.' count as part of the numeric run; the returned quantity has its ',' separators removed. A number with no
    /// remainder returns false and the caller keeps the whole surface as the object.
    /// </summary>
    internal static bool TryPeelLeadingQuantity(string objectSurface, out string quantityToken, out string remainder)
    {
        quantityToken = "";
        remainder = objectSurface;
        if (string.IsNullOrWhiteSpace(objectSurface)) return false;

        var trimmed = objectSurface.Trim();
        int i = 0;
        // Optional sign.
        if (i < trimmed.Length && (trimmed[i] == '+' || trimmed[i] == '-')) i++;
        // A sign must be followed by a digit; a leading '.' as in ".5 cup" is not treated as a
        // quantity.
        if (i >= trimmed.Length || !char.IsAsciiDigit(trimmed[i])) return false;
        while (i < trimmed.Length && (char.IsAsciiDigit(trimmed[i]) || trimmed[i] == ',' || trimmed[i] == '.')) i++;
        // The numeric run must end in whitespace, so "1907th payment" or "5kg flour" is left
        // whole.
        if (i >= trimmed.Length || !char.IsWhiteSpace(trimmed[i])) return false;
        var digits = trimmed[..i].Replace(",", "", StringComparison.Ordinal);
        // Commas are removed before parsing, so "1,907 payment" gives quantity "1907"; a run like
        // "1.2.3" fails the parse and the object stays unchanged.
        if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
        var rest = trimmed[i..].Trim();
        if (rest.Length == 0) return false;
        quantityToken = digits;
        remainder = rest;
        return true;
    }

    /// <summary>
    /// Goal verb normalization: for a Goal-class turn a wanting verb is replaced by "wants"; every other verb and
    /// every other turn class passes through unchanged.
    /// </summary>
    public static (Intent Intent, string Verb) NormalizeGoalVerb(Intent turnIntent, string verb, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(verb);
        ArgumentNullException.ThrowIfNull(language);
        if (turnIntent == Intent.Goal)
        {
            // Only the verb is normalized; the intent is returned as given, so a non-wanting verb
            // on a Goal turn is still filed as a goal.
            if (language.IsWantingVerb(verb)) return (Intent.Goal, "wants");
            return (Intent.Goal, verb);
        }
        return (turnIntent, verb);
    }
}
