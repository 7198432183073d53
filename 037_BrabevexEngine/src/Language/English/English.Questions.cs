using System.Text;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// The English <see cref="ILanguage"/>. It holds the decline and clarification templates and
/// parses question shapes. It also splits ingested prose into sentences and tests words against
/// English closed classes.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <summary>
    /// Returns true when a subject-less "how ..." lead is agentive. Such a lead is a how-to about
    /// doing something oneself: the speaker (I/you/one/we/us/me) or a generic someone, somebody,
    /// anyone or anybody. It is not a how-does-X-work question about a named subject. "How do I
    /// draw in 3D?" asks by what means the speaker may do it.
    /// </summary>
    private static bool IsAgentiveHowToLead(string subject)
    {
        var first = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is not null &&
               first.Trim().ToLowerInvariant() is "i" or "you" or "one" or "we" or "us" or "me"
                   or "someone" or "anybody" or "somebody" or "anyone";
    }

    /// <summary>
    /// Wh-question split. Accepts:
    ///   wh + auxiliary          "Who is A" / "How does X work"
    ///   wh + word + auxiliary   "What color is the sky"
    ///   wh + classified word    "Why they hate A"
    /// A how-to question about the speaker or a generic agent ("How do I sing") is declined.
    /// </summary>
    private bool TryWhSplit(string lower, string original, out QuestionShape? shape)
    {
        shape = null;
        var tokens = original.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        var wh = tokens[0].ToLowerInvariant();
        var second = tokens.Length > 1 ? tokens[1].ToLowerInvariant() : string.Empty;

        // wh + auxiliary: the rest of the sentence is the object.
        if (IsWhWord(wh) && PrimaryAuxiliaries.Contains(second))
        {
            // Offset past "wh aux " in the original text. This assumes single spaces; with runs of
            // spaces the slice may start early and Trim absorbs the extra.
            var afterWhAux = tokens[0].Length + 1 + tokens[1].Length + 1;
            // Two tokens with nothing after them ("Who is") put the offset one past the end, so
            // this guards the slice.
            if (afterWhAux > original.Length) return false;
            var predicateOriginal = original[afterWhAux..].Trim();
            if (predicateOriginal.Length == 0) return false;
            // "how do/does/will/did/can/could/would/should" followed by the speaker or a generic
            // agent is a how-to question, not a how-works one: decline.
            var howToAux = wh == "how" && second is "do" or "does" or "will" or "did"
                                                        or "can" or "could" or "would" or "should";
            // A how-to lead makes the whole method return false, so later shapes are never tried
            // for this sentence.
            if (howToAux && IsAgentiveHowToLead(predicateOriginal)) return false;

            // Every tense of "be", "do" and "have" folds to one canonical auxiliary, so later
            // stages see only did/is/was/has or a modal as given. For example, "How were the
            // Romans" gives "was" and "How could X" keeps "could".
            var canonicalAux = second switch
            {
                "did" => "did",
                // Present-tense how-works ("How does X work") means "is X like?" — map to is.
                "do" or "does" => "is",
                "are" or "is" => "is",
                "was" or "were" => "was",
                "has" or "had" or "have" => "has",
                _ => second,
            };
            // Only "what" and "who" questions pass a role to the appositive shape; every other
            // wh-word passes null.
            var whRole = wh is "what" or "who" ? "a" : null;
            shape = ShapeWithAppositive(StripLeadingDeterminers(predicateOriginal), canonicalAux, whRole);
            return true;
        }

        // The third token decides the "wh + word + auxiliary" shape below.
        var third = tokens.Length > 2 ? tokens[2].ToLowerInvariant() : string.Empty;

        // 4+ token "wh X aux rest" ("What color is the sky"): the third token is the auxiliary and
        // the rest is the object.
        if (IsWhWord(wh) && tokens.Length >= 4 && !PrimaryAuxiliaries.Contains(second)
            && PrimaryAuxiliaries.Contains(third))
        {
            // Offset past "wh word aux ". This is reached only when the second token is not an
            // auxiliary and the third is.
            var afterWhAuxVerb = tokens[0].Length + 1 + tokens[1].Length + 1 + tokens[2].Length + 1;
            // Unlike the wh + auxiliary branch, a failed slice falls through to the
            // classified-word shape instead of returning.
            if (afterWhAuxVerb <= original.Length)
            {
                var predicateOriginal = original[afterWhAuxVerb..].Trim();
                if (predicateOriginal.Length > 0)
                {
                    var canonicalAux = third switch
                    {
                        "did" => "did",
                        "do" or "does" => "is",
                        "are" or "is" => "is",
                        "was" or "were" => "was",
                        "has" or "had" or "have" => "has",
                        _ => third,
                    };
                    shape = ShapeWithAppositive(StripLeadingDeterminers(predicateOriginal), canonicalAux);
                    return true;
                }
            }
        }

        if (IsWhWord(wh) && tokens.Length >= 3)
        {
            // A verb, adjective or other non-auxiliary second token is the predicate head
            // ("Why they hate A"). The rest of the sentence is the object.
            var secondOp = Classify(second);
            if (secondOp == OpClass.Verb || secondOp == OpClass.Unknown || secondOp == OpClass.Adjective)
            {
                // No bounds guard here: tokens.Length >= 3 means a third token exists, so the
                // offset is always inside the string when single spaces separate tokens.
                var afterWh = tokens[0].Length + 1 + tokens[1].Length + 1;
                var tailOriginal = original[afterWh..].Trim();
                if (tailOriginal.Length == 0) return false;
                // The second token is passed as written, not lowered or canonicalised, because it
                // is a content word rather than an auxiliary.
                shape = ShapeWithAppositive(StripLeadingDeterminers(tailOriginal), tokens[1]);
                return true;
            }
        }

        return false;
    }

    private static bool IsWhWord(string s) => s is "who" or "why" or "how" or "what" or "when"
        or "whom" or "where" or "which" or "whose";

    // Drops one leading article ("a", "an", "the").
    private static string StripLeadingDeterminers(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return text;
        var skip = 0;
        if (parts[0].Equals("a", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("an", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("the", StringComparison.OrdinalIgnoreCase))
        {
            skip = 1;
        }
        return skip > 0 ? string.Join(' ', parts.Skip(skip)) : text;
    }

    // English plural copulas: are/were (case-insensitive).
    public bool IsPluralCopula(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        var lower = word.ToLowerInvariant();
        return lower is "are" or "were";
    }

    public string NamedNeedDeclineTemplate => "I understood you're asking about {0}, but I couldn't find {1}.";
    public string NeedStatedCountTemplate => "a stated count of {0}";
    public string NeedStatedExtremeTemplate => "a stated fact naming the {0}";
    public string NeedLinkedMemberTemplate => "a {0} I can link to {1}";
    public string NeedStatedClaimTemplate => "a stated fact on whether {0}";
    public string NeedScopePhraseTemplate => "{0} for {1}";
    public string NeedStatedValuesTemplate => "stated {0} values for {1}";
    public string NeedDatedLifeTemplate => "both the birth and death years of {0}";
    public string NeedProjectionTemplate => "a fact linking {1} by “{0}”";
    public string CountNeedQueryTemplate => "{0} number of {1}";

    /// <summary>
    /// "now"/"currently"/"presently"/"today"/"nowadays" mark a question as asking about the
    /// present.
    /// </summary>
    public bool IsTemporalDeixis(string word)
        => word is "now" or "currently" or "presently" or "today" or "nowadays";

    /// <summary>
    /// "who" or "whom" marks a person question.
    /// </summary>
    public bool IsPersonInterrogative(string word)
        => word is "who" or "whom";

    public string NeedDifferenceTemplate => "distinguishing facts about {0}";
    public string NeedCompareTemplate => "comparable measurements of {0} and {1}";

    public string OtherSenseNoteTemplate => "There is also “{0}”, {1}.";
    public string OtherSenseNoteBareTemplate => "There is also “{0}”.";
    public IReadOnlyList<string> SenseCorrectionLeadPrefixes => SenseCorrectionLeads;
    public IReadOnlyList<string> SenseCorrectionBareNegations => SenseCorrectionBareNegs;
    public IReadOnlyList<string> SenseCorrectionDeterminerPrefixes => SenseCorrectionDets;
    public string SenseRepairDescribeTemplate => "tell me about {0}";

    /// <summary>
    /// Splits prose into sentences at newlines and at <c>.!?</c> followed by whitespace or the end
    /// of the text. A terminator inside brackets or a quotation does not split. A terminator
    /// followed by a closing quotation mark ends the sentence after the mark. A period does not
    /// split after an abbreviation or a single-letter token. It also does not split before a
    /// lowercase continuation, unless that continuation is a wh-word.
    /// </summary>
    public IReadOnlyList<string> SplitSentences(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var chars = text.ToCharArray();
        var sentences = new List<string>();
        var buf = new StringBuilder();
        int parenDepth = 0, quoteDepth = 0;

        for (int k = 0; k < chars.Length; k++)
        {
            char c = chars[k];

            // A newline always ends a sentence and resets the bracket and quote depth, so an
            // unclosed "(" or quote cannot swallow later lines.
            if (c == '\n') { Emit(sentences, buf); parenDepth = 0; quoteDepth = 0; continue; }
            if (c is '(' or '[') { parenDepth++; buf.Append(c); continue; }
            // A stray closer never drives the depth below zero, so later terminators still split.
            if (c is ')' or ']') { if (parenDepth > 0) parenDepth--; buf.Append(c); continue; }

            if (c is '"' or '“' or '”')
            {
                // A straight quote opens when none is open and closes when one is. Curly marks
                // open and close only in their own direction; a mismatched curly mark is kept as
                // text.
                if (quoteDepth == 0 && (c == '"' || c == '“')) { quoteDepth = 1; buf.Append(c); continue; }
                if (quoteDepth > 0 && (c == '"' || c == '”')) { quoteDepth = 0; buf.Append(c); continue; }
                buf.Append(c); continue;
            }

            if (c is '.' or '!' or '?')
            {
                // A terminator that closes a quotation stays with its sentence: take the closing
                // mark too and cut after it, when whitespace or the end of the text follows.
                if (quoteDepth > 0 && k + 1 < chars.Length && (chars[k + 1] == '"' || chars[k + 1] == '”'))
                {
                    // If text follows the closing mark directly (for example ."x), no cut is made
                    // here and the terminator is tested by the rule below instead.
                    if (k + 2 >= chars.Length || char.IsWhiteSpace(chars[k + 2])) { buf.Append(c); buf.Append(chars[k + 1]); k++; quoteDepth = 0; Emit(sentences, buf); continue; }
                }
                if ((k + 1 >= chars.Length || char.IsWhiteSpace(chars[k + 1])) && parenDepth == 0 && quoteDepth == 0)
                {
                    bool split = true;
                    // A single letter before "." ("J. Smith") is taken as an initial, not the end
                    // of a sentence.
                    if (c == '.' && (EndsWithAbbreviation(buf) || LastTokenIsSingleLetter(buf)))
                        split = false;
                    // A "." followed by a lowercase continuation ("U.S. economy") is an
                    // abbreviation, not a sentence boundary, unless the continuation is a wh-word.
                    else if (c == '.' && NextSentenceStartChar(chars, k + 1) is { } nextCh
                        && char.IsLower(nextCh) && !LooksLikeQuestionLead(chars, k + 1))
                        split = false;
                    // On a split the terminator has not been appended, so Emit gets the text
                    // before it and the "." is dropped from the output.
                    if (split) { Emit(sentences, buf); continue; }
                }
            }
            buf.Append(c);
        }
        Emit(sentences, buf);
        return sentences;
    }

    private static void Emit(List<string> sentences, StringBuilder buf)
    {
        // Emit trims and skips empty buffers, so repeated newlines or terminators never produce
        // empty sentences.
        var s = buf.ToString().Trim();
        if (s.Length > 0) sentences.Add(s);
        buf.Clear();
    }

    // First non-whitespace char after start. Returns null at a newline or at the end of the text.
    private static char? NextSentenceStartChar(char[] chars, int start)
    {
        for (int j = start; j < chars.Length; j++)
        {
            var ch = chars[j];
            if (ch == '\n') return null;
            if (!char.IsWhiteSpace(ch)) return ch;
        }
        return null;
    }

    // Scans from start past whitespace and reads the next word, case-insensitively. Returns true
    // when that word is an English wh-word.
    private static bool LooksLikeQuestionLead(char[] chars, int start)
    {
        int j = start;
        while (j < chars.Length && char.IsWhiteSpace(chars[j])) j++;
        if (j >= chars.Length) return false;
        int s = j;
        while (j < chars.Length && char.IsLetter(chars[j])) j++;
        if (j == s) return false;
        var word = new string(chars, s, j - s).ToLowerInvariant();
        return word is "how" or "why" or "who" or "what" or "when" or "whom" or "where" or "whose" or "which";
    }

    private static bool LastTokenIsSingleLetter(StringBuilder buf)
    {
        int end = buf.Length;
        while (end > 0 && char.IsWhiteSpace(buf[end - 1])) end--;
        if (end == 0) return false;
        int start = end;
        while (start > 0 && !char.IsWhiteSpace(buf[start - 1])) start--;
        // Only a letter counts; a one-digit token such as "5." still ends a sentence.
        return (end - start) == 1 && char.IsLetter(buf[start]);
    }

    public string CausalNoExplanationTemplate =>
        "Despite looking in various places around the web, I could not find an answer to your question.";

    public string CorrelationNotCausationTemplate =>
        "I haven't found evidence that {0} directly causes {1}, but the two are associated in what I've read — that's a correlation, not an established cause.";

    public string NoEstablishedLinkTemplate =>
        "I found {0} and {1} discussed together, but the sources I read indicate there is no established link between them.";

    public string MixedEvidenceTemplate =>
        "The evidence I found on whether {0} causes {1} is mixed: some sources describe an association between them while others qualify or dispute it. It looks like a nuanced, contested relationship rather than a settled cause.";

    /// <summary>
    /// Clause-negator test: a member of the negation markers, or a word ending in "n't" (straight or
    /// curly apostrophe). Case-insensitive.
    /// </summary>
    public bool IsClauseNegator(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        var l = word.ToLowerInvariant();
        return NegationMarkers.Contains(l, StringComparer.Ordinal)
            || l.EndsWith("n't", System.StringComparison.Ordinal)
            || l.EndsWith("n\u2019t", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Negation-cancelling focus particle: "only", "just" or "merely". Under negation its force
    /// flips ("is not just X" means "X and more").
    /// </summary>
    public bool IsNegationCancellingFocusParticle(string word)
        => word is "only" or "just" or "merely";

    /// <summary>
    /// Adversative coordinator: "but" ("not X, but Y") carries contrast, not a second negation.
    /// </summary>
    public bool IsAdversativeCoordinator(string word)
        => word == "but";

    /// <summary>
    /// English hedge wrapped around a retrieved answer when the user asks a counterfactual question
    /// ("what if X?").
    /// </summary>
    public string CounterfactualHedgeTemplate =>
        "We can't truly know how a hypothetical would have played out, but based on what's actually documented about {0}:";

    // ---- Quantitative-question grammar shapes ----

    /// <summary>
    /// Parses an English "how ..." quantitative question. It recognises "how fast" (required rate),
    /// "how far" (reachable length) and "how ADJ" (degree fact). "how long" is not parsed.
    /// </summary>
    public QuantitativeShape? ParseQuantitativeQuestion(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Text is lowered after terminators are trimmed. The rate and reach parsers take the
        // trimmed text with its case kept, so the given can be found; the split lowers what it returns.
        var trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim());
        var text = trimmed.ToLowerInvariant();

        // "how long" questions are not parsed here.
        if (text.StartsWith("how long ", StringComparison.Ordinal))
        {
            return null;
        }

        // "how fast" = RequiredRate: the rate needed to travel to a destination, under a given
        // constraint.
        if (text.StartsWith("how fast ", StringComparison.Ordinal))
        {
            // 9 is the length of "how fast ". If the rate parse fails, the text falls through to
            // the later branches; "how fast" can then still be read as a degree fact.
            var fwShape = ParseRequiredRate(trimmed[9..]);
            if (fwShape is not null) return fwShape;
        }

        // "how far" = ReachableLength: how far an agent can travel, under a given constraint.
        if (text.StartsWith("how far ", StringComparison.Ordinal))
        {
            // 8 is the length of "how far ".
            var hfShape = ParseReachableLength(trimmed[8..]);
            if (hfShape is not null) return hfShape;
        }

        if (text.StartsWith("how ", StringComparison.Ordinal))
        {
            return ParseDegreeFact(text[4..]);
        }

        return null;
    }

    private QuantitativeShape? ParseRequiredRate(string rest)
    {
        var (body, given) = SplitTrailingGiven(rest);
        // Both rate and reach questions need a trailing " in <Capitalised>" constraint. Without
        // one they are not parsed as rate or reach questions.
        if (given is null) return null;

        // "A need(s) to V ..." / "A have to V ...": the agent comes before the modal.
        int modalAt = body.IndexOf(" need to ", StringComparison.Ordinal);
        int modalLen = " need to ".Length;
        if (modalAt < 0)
        {
            modalAt = body.IndexOf(" have to ", StringComparison.Ordinal);
            modalLen = " have to ".Length;
        }
        if (modalAt < 0) return null;

        // Auxiliaries before the agent ("do I", "does the car") are removed, then one article. For
        // example, "does the car" becomes "car".
        var agent = StripLeadingAux(body[..modalAt].Trim());
        var afterModal = body[(modalAt + modalLen)..].Trim();
        var verbSplit = afterModal.IndexOf(' ');
        // At least a verb and something after it must follow the modal. "need to go" with nothing
        // after it returns null.
        if (verbSplit <= 0) return null;
        var verb = afterModal[..verbSplit];
        if (verb.Length == 0) return null;
        var span = afterModal[(verbSplit + 1)..].Trim();
        if (TryParseFromTo(span) is var ft && ft.HasValue)
            return RequiredRateFromTo(agent, verb, ft.Value, given);
        if (!span.StartsWith("to ", StringComparison.Ordinal)) return null;
        span = span["to ".Length..];

        // "to get/go to the <place>": skip the leading verb and its "to" to reach the destination.
        var parts = span.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Skips a second motion verb ("to get to the park"): the first part is dropped when the
        // next word is "to" or the first part classifies as a verb.
        if (parts.Length >= 2
            && Classify(parts[0]) is var opc && (opc == OpClass.Verb || opc == OpClass.Unknown)
            && (parts[1] == "to" || Classify(parts[0]) == OpClass.Verb))
        {
            span = string.Join(' ', parts[1..]);
            if (span.StartsWith("to ", StringComparison.Ordinal)) span = span["to ".Length..];
        }

        if (TryParseFromTo(span) is var ft2 && ft2.HasValue)
            return RequiredRateFromTo(agent, verb, ft2.Value, given);

        var destGoal = span.Trim();
        var goalObject = StripLeadingDeterminers(destGoal);
        if (goalObject.Length == 0) return null;
        return new QuantitativeShape(QuantFrame.RequiredRate, agent, verb, goalObject, destGoal, TravelGoalKind.To,
            "", "", "", new[] { given });
    }

    private static QuantitativeShape RequiredRateFromTo(string agent, string verb,
        (string Src, string FromRaw, string ToObject, string ToRaw) ft, string given)
        => new(QuantFrame.RequiredRate, agent, verb, ft.ToObject, ft.ToRaw, TravelGoalKind.FromTo,
            ft.Src, ft.FromRaw, "", new[] { given });

    private (string Src, string FromRaw, string ToObject, string ToRaw)? TryParseFromTo(string span)
    {
        if (!span.StartsWith("from ", StringComparison.Ordinal)) return null;
        var rest = span["from ".Length..];
        var toSplit = rest.IndexOf(" to ", StringComparison.Ordinal);
        // toSplit of 0 would mean an empty source, so it is rejected together with "not found".
        if (toSplit <= 0) return null;
        var fromRaw = rest[..toSplit].Trim();
        var toRaw = rest[(toSplit + " to ".Length)..].Trim();
        var fromObj = StripLeadingDeterminers(fromRaw);
        var toObj = StripLeadingDeterminers(toRaw);
        if (fromObj.Length == 0 || toObj.Length == 0) return null;
        return (fromObj, fromRaw, toObj, toRaw);
    }

    private QuantitativeShape? ParseReachableLength(string rest)
    {
        var (span, given) = SplitTrailingGiven(rest);
        if (given is null) return null;
        var tokens = span.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // aux [determiner] agent verb — at least aux + agent + verb
        if (tokens.Length < 3) return null;
        var aux = tokens[0];
        if (aux is not ("can" or "did" or "could" or "would" or "does" or "will" or "do")) return null;
        var verb = tokens[^1];
        var agentPart = string.Join(' ', tokens[1..^1]);
        var agent = StripLeadingDeterminers(agentPart);
        if (agent.Length == 0 || verb.Length == 0) return null;
        return new QuantitativeShape(QuantFrame.ReachableLength, agent, verb, string.Empty, string.Empty, TravelGoalKind.To,
            "", "", "", new[] { given });
    }

    private QuantitativeShape? ParseDegreeFact(string rest)
    {
        // "how many" / "how much" are not degree questions.
        var tokens = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The shortest accepted form is "ADJ copula X", which is three tokens.
        if (tokens.Length < 3) return null;
        var word = tokens[0];
        if (word is "many" or "much") return null;
        string verbAuxTok = string.Empty;
        string subject;
        if (CopulaVerbs.Contains(tokens[1]))
        {
            // "how big is X" — copula at position 1
            subject = string.Join(' ', tokens[2..]);
        }
        else if (tokens[1] is "can" or "could" or "does" or "do" or "will" or "would")
        {
            // "how loud can a gunshot be", "how loud does the thunder actually get".
            // With 4+ tokens, a last token that classifies as a verb is the question's verb and is
            // not part of the subject.
            var lastIsVerb = tokens.Length >= 4
                && Classify(tokens[^1]) == OpClass.Verb;
            var subjEnd = lastIsVerb ? tokens.Length - 1 : tokens.Length;
            // At least one subject token must remain between the auxiliary and the trailing verb.
            if (subjEnd <= 2) return null;
            if (lastIsVerb) verbAuxTok = tokens[^1];
            subject = string.Join(' ', tokens[2..subjEnd]);
        }
        else
        {
            return null;
        }

        // Multi-clause constructs are not degree facts: how ADJ is X from/between/compared ...
        if (subject.Contains(" from ", StringComparison.Ordinal)
            || subject.Contains(" between ", StringComparison.Ordinal)
            || subject.Contains(" compared ", StringComparison.Ordinal)) return null;
        var subjectObject = StripLeadingDeterminers(subject);
        if (subjectObject.Length == 0) return null;
        return new QuantitativeShape(QuantFrame.DegreeFact, string.Empty, verbAuxTok, subjectObject, subject, TravelGoalKind.To,
            "", "", "how " + word, null);
    }

    private (string Body, string? Given) SplitTrailingGiven(string text)
    {
        // The final " in ..." phrase is the given constraint.
        var inSplit = text.LastIndexOf(" in ", StringComparison.Ordinal);
        if (inSplit <= 0) return (text, null);
        var givenPart = text[(inSplit + " in ".Length)..].Trim();
        var givenSegs = givenPart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The given must hold a capitalised token. The callers pass the text with its case kept;
        // lowercase input always yields no given. Body and given are handed on lowered.
        if (!givenSegs.Any(t => t.Length > 0 && char.IsUpper(t[0]))) return (text, null);
        return (text[..inSplit].Trim().ToLowerInvariant(), givenPart.ToLowerInvariant());
    }

    private static string StripLeadingAux(string phrase)
    {
        var toks = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Operator precedence: the Count > 1 guard applies only to "do". The other auxiliaries are
        // stripped even when they are the last token, which can leave an empty list.
        while (toks.Count > 1 && toks[0] is "do" or "does" or "did" or "can" or "could" or "will" or "would" or "should" or "must")
            toks.RemoveAt(0);
        return StripLeadingDeterminers(string.Join(' ', toks));
    }

    public string TimeNoun => "time";

    public string GenericPersonNoun => "human";

    /// <summary>
    /// English first/second-person pronouns: speaker and addressee referents in dialog.
    /// Lowercase exact membership.
    /// </summary>
    public bool IsFirstOrSecondPersonPron(string word)
        => word is "i" or "me" or "we" or "us" or "you";

    /// <summary>
    /// Cardinal number words from zero to twenty, the tens up to ninety, and "hundred". Also
    /// "a"/"an" (1), "twice" (2) and "thrice" (3). Exact, lowercase membership.
    /// </summary>
    public double? NumberWordValue(string word) => word switch
    {
        "zero" => 0,
        "a" or "an" or "one" => 1,
        "two" or "twice" => 2,
        "thrice" => 3,
        "three" => 3,
        "four" => 4,
        "five" => 5,
        "six" => 6,
        "seven" => 7,
        "eight" => 8,
        "nine" => 9,
        "ten" => 10,
        "eleven" => 11,
        "twelve" => 12,
        "thirteen" => 13,
        "fourteen" => 14,
        "fifteen" => 15,
        "sixteen" => 16,
        "seventeen" => 17,
        "eighteen" => 18,
        "nineteen" => 19,
        "twenty" => 20,
        "thirty" => 30,
        "forty" => 40,
        "fifty" => 50,
        "sixty" => 60,
        "seventy" => 70,
        "eighty" => 80,
        "ninety" => 90,
        "hundred" => 100,
        _ => null,
    };

    /// <summary>
    /// English unit-fraction values: the fraction each singular fraction word denotes ("half" and
    /// "halves" = 0.5, "third" = 1/3, "quarter"/"fourth" = 0.25, down to "tenth" = 0.1).
    /// Case-insensitive; null for any other word.
    /// </summary>
    public double? UnitFractionValue(string word) => word.ToLowerInvariant() switch
    {
        "half" or "halves" => 0.5,
        "third" => 1.0 / 3,
        "quarter" or "fourth" => 0.25,
        "fifth" => 0.2,
        "sixth" => 1.0 / 6,
        "seventh" => 1.0 / 7,
        "eighth" => 0.125,
        "ninth" => 1.0 / 9,
        "tenth" => 0.1,
        _ => null,
    };

    /// <summary>
    /// English fraction denominators: "half" = 2, "third" = 3, "quarter"/"fourth" = 4, up to
    /// "tenth" = 10, with plural forms. Case-insensitive; 0 for any other word.
    /// </summary>
    public int FractionDenominator(string word) => word.ToLowerInvariant() switch
    {
        "half" or "halves" => 2,
        "third" or "thirds" => 3,
        "quarter" or "quarters" or "fourth" or "fourths" => 4,
        "fifth" or "fifths" => 5,
        "sixth" or "sixths" => 6,
        "seventh" or "sevenths" => 7,
        "eighth" or "eighths" => 8,
        "ninth" or "ninths" => 9,
        "tenth" or "tenths" => 10,
        _ => 0,
    };

    /// <summary>
    /// Currency symbols: exactly "$", "€", "£" and "¥". Exact membership.
    /// </summary>
    public bool IsCurrencySymbol(string token) => token == "$" || token == "€" || token == "£" || token == "¥";

    /// <summary>
    /// Ratio marker: "ratio" or "ratios", ignoring case and trailing punctuation.
    /// </summary>
    public bool IsRatioMarker(string word)
    {
        // Trailing punctuation is trimmed so that "ratio?" still matches.
        var face = word.TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
        return face is "ratio" or "ratios";
    }

    /// <summary>
    /// English answer-extraction stopword: a word with no searchable content that must not become
    /// a keyword. Case-insensitive.
    /// </summary>
    public bool IsExtractionStopword(string word) => ExtractionStopwords.Contains(word);

    /// <summary>
    /// English question auxiliary: a past-asking marker ("What did I see today") with no searchable
    /// content. Case-insensitive.
    /// </summary>
    public bool IsQuestionAuxiliary(string word) => QuestionAuxiliaries.Contains(word);

    /// <summary>
    /// English remainder cue: "left", "remain", "remains", "remaining", "remainder" or "leftover".
    /// Case-insensitive.
    /// </summary>
    public bool IsRemainderCue(string word) => word.ToLowerInvariant() is
        "left" or "remain" or "remains" or "remaining" or "remainder" or "leftover";

    /// <summary>
    /// True when the text holds a remainder-cue word (split on whitespace and punctuation) or the
    /// phrase "all but".
    /// </summary>
    public bool MentionsRemainderCue(string lowerText) =>
        lowerText.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'],
                StringSplitOptions.RemoveEmptyEntries).Any(IsRemainderCue)
        || lowerText.Contains("all but", StringComparison.Ordinal);

    public (int Index, int Length, string Hint) LastQuantityInterrogative(string lowerText)
    {
        int interrogativeAt = -1;
        string? hint = null;
        int len = 0;
        // Ties go to the later pattern because of >=. "how long" is last, so it wins any tie with
        // the others.
        foreach (var (pattern, h) in new[] { ("how many", "count"), ("how far", "length"), ("how much", "amount"), ("how long", "duration") })
        {
            int at = lowerText.LastIndexOf(pattern, StringComparison.Ordinal);
            // LastIndexOf finds the rightmost occurrence, so with several quantity questions in
            // one text the last one decides the hint.
            if (at >= 0 && at >= interrogativeAt) { interrogativeAt = at; hint = h; len = pattern.Length; }
        }
        // When nothing matches, Index is -1, Length is 0 and Hint is null.
        return (interrogativeAt, len, hint);
    }

    public bool IsHourUnit(string word) =>
        word.Equals("hour", StringComparison.OrdinalIgnoreCase) || word.Equals("hours", StringComparison.OrdinalIgnoreCase);

    public bool IsAdditiveDeterminer(string word) => word.Equals("another", StringComparison.OrdinalIgnoreCase);

    /// <summary>English preposition that combines a quantity with a per-unit rate ("15 visitors per hour").</summary>
    public bool IsRatePreposition(string word) => word.Equals("per", StringComparison.OrdinalIgnoreCase);

    /// <summary>English scale-comparison markers ("3 times as").</summary>
    public bool IsScaleComparisonMarker(string word) =>
        word.Equals("times", StringComparison.OrdinalIgnoreCase) || word.Equals("as", StringComparison.OrdinalIgnoreCase);

    /// <summary>English: the "apiece" distributive adverb ("each person received 4 apiece").</summary>
    public bool IsDistributiveAdverb(string word) => word.Equals("apiece", StringComparison.OrdinalIgnoreCase);

    /// <summary>English distributive quantifier ("each"/"every" — the group-increment subset).</summary>
    public bool IsDistributiveQuantifier(string word) =>
        word.Equals("each", StringComparison.OrdinalIgnoreCase) || word.Equals("every", StringComparison.OrdinalIgnoreCase);

    public bool IsComitativeMarker(string surface)
    {
        // Multi-word markers only match when passed as one surface string with a single space
        // inside.
        var face = surface.Trim().ToLowerInvariant();
        return face is "alongside" or "along with" or "together with";
    }
}
