/*
 * Turns English prompts into structured requests: tool invoke, list, delete, deactivate and
 * reactivate targets, write requests split into form and topic, and yes/no replies. It also
 * supplies the English reply templates and small word predicates the engine asks the language for.
 * The tool parsers share one shape: trim, drop sentence terminators, match a lowercase prefix,
 * then slice the text after it and peel trailing filler words. ParseWriteRequest strips
 * continuation and lead phrases, a trailing compound clause and one article. It then tries a
 * prepositional split, a participial split and finally a compact noun-phrase reading, in that
 * order.
 */
using System.Text;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// The English language module.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <summary>
    /// Scans characters until the first letter or digit; an empty string yields false.
    /// </summary>
    private static bool ContainsAlphaNumeric(string s)
    {
        foreach (var ch in s)
            if (char.IsLetterOrDigit(ch))
                return true;
        return false;
    }

    private static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch);

    /// <summary>
    /// Joins a stray "s" token back onto the preceding word as a possessive.
    /// </summary>
    private static List<string> GluePossessives(List<string> tokens)
    {
        var glued = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            // A leading "s" has no word before it and is kept as its own token. Example: ["John",
            // "s", "car"] becomes ["John's", "car"], but ["3", "s"] stays unchanged because "3" is
            // not a letter.
            if (token == "s" && glued.Count > 0 && glued[^1].Length > 0 && char.IsLetter(glued[^1][0]))
                glued[^1] += "'s";
            else
                glued.Add(token);
        }
        return glued;
    }

    /// <summary>
    /// True when the dot at <paramref name="dotIndex"/> ends a single-letter
    /// name initial between two capitalized words.
    /// </summary>
    private static bool IsNameInitial(StringBuilder buf, List<string> tokens, char[] chars, int dotIndex)
    {
        // buf holds the token being built, so the initial must be exactly one uppercase character.
        // Example: in "John F. Kennedy" the buffer is "F", the prior token "John" is capitalized,
        // and the next non-space character 'K' is uppercase. A dot followed only by whitespace, or
        // by nothing, returns false.
        if (buf.Length != 1 || !char.IsUpper(buf[0]))
            return false;
        if (tokens.Count == 0 || !StartsCapitalizedWord(tokens[^1]))
            return false;
        for (var i = dotIndex + 1; i < chars.Length; i++)
        {
            if (!char.IsWhiteSpace(chars[i]))
                return char.IsUpper(chars[i]);
        }
        return false;
    }

    private static bool StartsCapitalizedWord(string token) => token.Length > 0 && char.IsUpper(token[0]);

    private static bool IsAbbreviationWord(string word)
    {
        // Linear, case-insensitive scan over Abbreviations, so "Dr" and "dr" match the same entry.
        foreach (var abbreviation in Abbreviations)
            if (abbreviation.Equals(word, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public bool IsToolInvokeQuery(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Any prompt that yields a non-empty target counts as an invoke query; the two methods
        // cannot disagree.
        return ParseToolInvokeTarget(prompt) is not null;
    }

    public string? ParseToolInvokeTarget(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // The second Trim removes spaces left between the text and a stripped terminator.
        var trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).Trim();
        if (trimmed.Length == 0)
            return null;

        // Prefixes are matched against the lowercase copy, but the target is sliced from trimmed
        // so it keeps the user's casing.
        var lower = trimmed.ToLowerInvariant();
        foreach (var prefix in ToolInvokePrefixes)
        {
            // The first matching prefix decides the result: if its target comes out empty, the
            // method returns null without trying later prefixes, so list order matters.
            if (!lower.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var target = trimmed[prefix.Length..].Trim();
            // Example: a remainder "the Backup command" becomes "Backup". Only one leading "the "
            // and one trailing " command" are removed, unlike the repeating loop in
            // StripToolSuffix.
            if (target.StartsWith("the ", StringComparison.OrdinalIgnoreCase))
                target = target[4..].Trim();
            if (target.EndsWith(" command", StringComparison.OrdinalIgnoreCase))
                target = target[..^8].Trim();
            return target.Length > 0 ? target : null;
        }

        return null;
    }

    public string ToolInvokeConfirmationTemplate =>
        "Running {0} would change what I remember. Reply yes to confirm or no to cancel.";

    public string ToolInvokeDeclinedTemplate => "Okay — I won't run {0}.";

    public string ToolInvokeConfirmYesLabel => "Go ahead";

    public string ToolInvokeConfirmNoLabel => "Cancel";

    public bool IsToolListQuery(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Only terminators are trimmed here, so the exact comparisons below fail if spaces sit
        // before a removed terminator.
        var trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).ToLowerInvariant();
        foreach (var phrase in ToolListPhrases)
            if (trimmed.Contains(phrase, StringComparison.Ordinal))
                return true;
        // These three exact phrases are accepted even if no entry in ToolListPhrases contains
        // them.
        return trimmed is "list all tools" or "show all tools" or "list paused tools";
    }

    public bool ToolListIncludeDeactivated(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        var lower = prompt.ToLowerInvariant();
        // Matches raw substrings of the whole prompt, so any word containing "all" or "every",
        // such as "everything", also sets the flag.
        return lower.Contains("all", StringComparison.Ordinal)
               || lower.Contains("paused", StringComparison.Ordinal)
               || lower.Contains("deactivated", StringComparison.Ordinal)
               || lower.Contains("every", StringComparison.Ordinal);
    }

    public string? ParseToolDeleteTarget(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // A target is first required from DeletePrefixes; the verb checks below can only narrow it
        // further.
        var target = ParseManageTarget(prompt, DeletePrefixes);
        if (target is null)
            return null;
        var lower = prompt.ToLowerInvariant();
        if (!lower.Contains("delete", StringComparison.Ordinal)
            && !lower.Contains("forget", StringComparison.Ordinal)
            && !lower.Contains("remove", StringComparison.Ordinal))
            return null;
        // "remove" anywhere in the prompt demands an intensifier, even when "delete" also appears.
        // Example: "remove weather tool permanently" passes, and StripToolSuffix reduces its
        // target to "weather".
        if (lower.Contains("remove", StringComparison.Ordinal)
            && !lower.Contains("completely", StringComparison.Ordinal)
            && !lower.Contains("permanently", StringComparison.Ordinal)
            && !lower.Contains("forever", StringComparison.Ordinal))
            return null;
        return target;
    }

    public string? ParseToolDeactivateTarget(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // A prompt that reads as a delete is never also treated as a deactivate, even if a
        // deactivate prefix matches it.
        if (ParseToolDeleteTarget(prompt) is not null)
            return null;
        return ParseManageTarget(prompt, DeactivatePrefixes);
    }

    public string? ParseToolReactivateTarget(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // The "turn … back on" pattern wraps its target, so it is checked before the plain prefix
        // list.
        if (TryParseTurnBackOn(prompt, out var target))
            return target;
        return ParseManageTarget(prompt, ReactivatePrefixes);
    }

    public string ToolLifecycleUnavailable =>
        "Sign in with a paid account to manage your tools here.";

    public string ToolListEmpty =>
        "You don't have any active tools set up for your account yet.";

    public string ToolDeleteConfirmTemplate =>
        "Delete {0} permanently? Reply yes to confirm or no to cancel.";

    public string ToolDeleteBuiltInDeclineTemplate =>
        "That's a built-in tool — I can't remove it, but you can pause it if you don't want me to use it.";

    public string ToolDeactivateBuiltInSuffix =>
        "This only applies to your account; it doesn't change Brabevex for anyone else.";

    public string ToolLifecycleUnknownTemplate =>
        "I couldn't find a tool matching \"{0}\" in your account.";

    /// <summary>
    /// Same prefix-then-slice scheme as ParseToolInvokeTarget, but without removing a leading "the
    /// ". Trailing filler is peeled by StripToolSuffix instead.
    /// </summary>
    private string? ParseManageTarget(string prompt, IReadOnlyList<string> prefixes)
    {
        var trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).Trim();
        if (trimmed.Length == 0)
            return null;

        var lower = trimmed.ToLowerInvariant();
        foreach (var prefix in prefixes)
        {
            if (!lower.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var target = trimmed[prefix.Length..].Trim();
            target = StripToolSuffix(target);
            return target.Length > 0 ? target : null;
        }

        return null;
    }

    private static string StripToolSuffix(string target)
    {
        // Repeats until a pass changes nothing, so stacked suffixes come off in any order.
        // Example: "weather tool permanently" drops "permanently" on the first pass and "tool" on
        // the second, leaving "weather". Each word needs a preceding space, so a target of just
        // "tool" is kept.
        string previous;
        do
        {
            previous = target;
            if (target.EndsWith(" tool", StringComparison.OrdinalIgnoreCase))
                target = target[..^5].Trim();
            if (target.EndsWith(" command", StringComparison.OrdinalIgnoreCase))
                target = target[..^8].Trim();
            foreach (var word in new[] { "completely", "permanently", "forever" })
            {
                if (target.EndsWith(" " + word, StringComparison.OrdinalIgnoreCase))
                    target = target[..^(word.Length + 1)].Trim();
            }
        }
        while (target != previous);
        return target;
    }

    private bool TryParseTurnBackOn(string prompt, out string? target)
    {
        target = null;
        var trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).Trim();
        if (trimmed.Length == 0)
            return false;
        var lower = trimmed.ToLowerInvariant();
        if (!lower.StartsWith("turn ", StringComparison.Ordinal))
            return false;
        if (!lower.EndsWith(" back on", StringComparison.Ordinal))
            return false;
        // Guards the overlapping case. "turn back on" is 12 characters, matches both the prefix
        // and the suffix, and is shorter than 13, so it returns false before the slice could get a
        // start past its end.
        if (trimmed.Length < "turn ".Length + " back on".Length)
            return false;
        var middle = trimmed["turn ".Length..^" back on".Length].Trim();
        middle = StripToolSuffix(middle);
        if (middle.Length == 0)
            return false;
        target = middle;
        return true;
    }

    public WriteRequestShape? ParseWriteRequest(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Uses a fixed character set rather than TrimSentenceTerminators, and everything after
        // this point works on lowercase text, so the form and topic it returns are lowercase.
        var trimmed = prompt.Trim().TrimEnd('?', '!', '.', ' ');
        if (trimmed.Length == 0)
            return null;

        var lower = StripWriteTurnContinuation(trimmed.ToLowerInvariant());
        string? rest = null;
        string? lead = null;
        // Only the first matching lead phrase is stripped; rest stays null when none matches.
        foreach (var leadPhrase in WriteLeads)
        {
            if (!lower.StartsWith(leadPhrase, StringComparison.Ordinal))
                continue;
            lead = leadPhrase;
            rest = lower[leadPhrase.Length..].TrimStart();
            break;
        }
        if (rest is null || lead is null)
            return null;

        // Strip a trailing compound clause joined by ", and … get me" so
        // "write a story, then get me my doctor's number" still parses as the
        // write with topic "story".
        foreach (var sep in CompoundClauseSeparators)
        {
            // The first separator in list order that occurs wins, not the earliest one in the
            // text. A separator at position 0 is not cut, so the remainder never becomes empty
            // here.
            var at = rest.IndexOf(sep, StringComparison.Ordinal);
            if (at > 0)
            {
                rest = rest[..at].TrimEnd();
                break;
            }
        }

        // Strip a leading determiner so the form reads cleanly: "a recipe for
        // chocolate chip cookies" → form "recipe".
        var det = string.Empty;
        // At most one article is removed, and only at the very start of rest.
        foreach (var d in new[] { "a ", "an ", "the " })
        {
            if (rest.StartsWith(d, StringComparison.Ordinal))
            {
                det = d;
                rest = rest[d.Length..];
                break;
            }
        }
        // "give me" and "make me" count as write leads only with "a" or "an", so "give me the
        // recipe" returns null before any splitting is tried.
        var bareCompose = lead == "give me " || lead == "make me ";
        if (bareCompose && det is not ("a " or "an "))
            return null;

        // Split strategies run in order: a prepositional linker first, then a gerund, then the
        // compact reading below.
        if (TryParsePrepTopic(rest, out var form, out var topic))
            return new WriteRequestShape(form, topic);
        if (TryParseParticipialTopic(rest, out form, out topic))
            return new WriteRequestShape(form, topic);

        // Compact fallback: an article or numeral lead with 1–4 words is used as both form and
        // topic. Example: "a haiku" gives ("haiku", "haiku"). Bare-compose leads never reach it,
        // so "give me a poem" returns null.
        var leadFormHead = det is "a " or "an " or "the " || StartsWithNumeralDet(rest);
        if (!bareCompose && leadFormHead && IsCompactFormNp(StripLeadingNumeralDet(rest)))
        {
            var compactTopic = StripTrailingPoliteness(StripLeadingNumeralDet(rest).Trim());
            // With no article, the numeral is kept. "88 sonnets" first yields "sonnets", then is
            // replaced by "88 sonnets"; "the 3 poems" keeps just "poems".
            if (det.Length == 0 && StartsWithNumeralDet(rest))
                compactTopic = StripTrailingPoliteness(rest.Trim());
            if (compactTopic.Length > 0)
                return new WriteRequestShape(compactTopic, compactTopic);
        }

        return null;
    }

    /// <summary>
    /// Prepositional split — the first <i>trustworthy</i> write-topic linker
    /// bounds form/topic.
    /// </summary>
    private bool TryParsePrepTopic(string rest, out string form, out string topic)
    {
        form = string.Empty;
        topic = string.Empty;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Form, linker and topic need at least one word each.
        if (words.Length < 3)
            return false;

        for (var i = 1; i < words.Length - 1; i++)
        {
            // Only linkers at word index 1 through 4 count, so the form has at most four words;
            // later indices can only be larger, so the loop stops.
            if (i > 4)
                break;
            if (!IsWriteTopicLinker(words[i]))
                continue;
            var candidateForm = string.Join(' ', words[..i]);
            // A single closed-class form such as a bare determiner is skipped, and the search
            // moves on to a later linker.
            if (IsClosedClassFormHead(candidateForm))
                continue;
            // Example: "card for my mom" gives form "card" and a topic normalized from "my mom".
            var candidateTopic = string.Join(' ', words[(i + 1)..]);
            var normalized = NormalizeWriteTopic(candidateTopic);
            if (candidateForm.Length == 0 || normalized.Length == 0)
                continue;
            form = candidateForm;
            topic = normalized;
            return true;
        }

        return false;
    }

    private bool IsWriteTopicLinker(string word)
    {
        // "of" is always rejected, before the other checks; "for" and "from" are accepted even if
        // neither preposition predicate lists them.
        if (word == "of")
            return false;
        var namePrep = word == "for" || word == "from";
        return namePrep || IsTopicPreposition(word) || IsTemporalPreposition(word);
    }

    /// <summary>
    /// Reduced-relative split — the first present-participial (gerund) token
    /// after position 0 bounds form/topic on a <i>prepless</i> tail.
    /// </summary>
    private bool TryParseParticipialTopic(string rest, out string form, out string topic)
    {
        form = string.Empty;
        topic = string.Empty;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3)
            return false;

        for (var i = 1; i < words.Length - 1; i++)
        {
            // Like the prepositional split, a gerund only counts at word index 1 to 4, leaving 1–4
            // form words and at least one topic word.
            if (!IsPresentParticipialLinker(words[i]))
                continue;
            if (i < 1 || i > 4)
                continue;
            var candidateForm = string.Join(' ', words[..i]);
            if (IsClosedClassFormHead(candidateForm))
                continue;
            // Example: "poem lasting 20 words", with "lasting" accepted as a linker, gives form
            // "poem" and a topic normalized from "20 words".
            var candidateTopic = string.Join(' ', words[(i + 1)..]);
            var normalized = NormalizeWriteTopic(candidateTopic);
            if (candidateForm.Length == 0 || normalized.Length == 0)
                continue;
            form = candidateForm;
            topic = normalized;
            return true;
        }

        return false;
    }

    private string NormalizeWriteTopic(string topicRaw)
    {
        // Order matters: determiners come off the front before politeness and then adverbs are
        // trimmed from the end.
        var topic = StripLeadingDeterminers(topicRaw);
        topic = StripTrailingPoliteness(topic);
        topic = StripTrailingAdverbs(topic);
        return topic;
    }

    /// <summary>
    /// Trims trailing manner-adverb tokens. Reads the live lexicon; keeps at
    /// least one token.
    /// </summary>
    private string StripTrailingAdverbs(string topic)
    {
        if (string.IsNullOrWhiteSpace(topic))
            return topic;
        var words = topic.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Stops at one word. "cats quickly" becomes "cats", while "quickly" alone is returned
        // unchanged.
        while (words.Count > 1 && IsTrailingMannerModifier(words[^1]))
            words.RemoveAt(words.Count - 1);
        return string.Join(' ', words);
    }

    private bool IsTrailingMannerModifier(string word)
    {
        if (Classify(word) == OpClass.Adverb)
            return true;
        // Words not in the lexicon are treated as manner adverbs only if they have at least six
        // characters and end in "ly". Example: "softly" is stripped, while a four-letter word like
        // "holy" is kept unless classified Adverb.
        return word.Length >= 6
               && word.EndsWith("ly", StringComparison.Ordinal)
               && Classify(word) == OpClass.Unknown;
    }

    /// <summary>
    /// <c>write … lasting 20 words</c> must split at <c>lasting</c>, not
    /// swallow the whole tail into a write_topic token. Morphological only —
    /// "-ing" word shape, lexicon class not closed-section, length floor,
    /// deny -thing and time-of-day words.
    /// </summary>
    private bool IsPresentParticipialLinker(string word)
    {
        // The length floor rejects short "-ing" nouns such as "king" and "sing".
        if (word.Length < 5)
            return false;
        if (!word.EndsWith("ing", StringComparison.Ordinal))
            return false;
        // Rejects "-thing" words such as "something" and "nothing".
        if (word.EndsWith("thing", StringComparison.Ordinal))
            return false;
        var c = Classify(word);
        // This excludes closed-class words and unclassified ("Unknown") words alike, unlike
        // IsClosedClassFormHead, which takes closed-class words only.
        if (c is (>= OpClass.Det and <= OpClass.Poss) or OpClass.Unknown)
            return false;
        if (IsTopicPreposition(word) || IsTemporalPreposition(word))
            return false;
        if (word is "morning" or "evening")
            return false;
        return true;
    }

    /// <summary>
    /// True when a candidate form phrase is a single closed-class lexicon
    /// word ("the story about a time when I stayed awake" must not bind form
    /// "the story"). Reads only the live lexicon.
    /// </summary>
    private bool IsClosedClassFormHead(string form)
    {
        // Multi-word forms such as "short story" are never closed-class heads.
        var words = form.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 1)
            return false;
        var c = Classify(words[0]);
        // An unclassified ("Unknown") word does not count as a closed-class form head.
        return c is >= OpClass.Det and <= OpClass.Poss;
    }

    /// <summary>
    /// Compact numeric lead: a bare CARDINAL > 1 ("two poems") or digits
    /// ("88 sonnets", "30-day plan"); <c>one</c> stays on the singular
    /// "a novel"/no-number convention.
    /// </summary>
    private bool StartsWithNumeralDet(string rest)
    {
        if (string.IsNullOrWhiteSpace(rest))
            return false;
        // Only the first word is inspected; a leading ASCII digit is enough, so "30-day" counts.
        var first = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (first.Length > 0 && char.IsAsciiDigit(first[0]))
            return true;
        var v = NumberWordValue(first);
        // A null value, zero or one is rejected, so "one" never acts as a numeral determiner here.
        return v is > 1;
    }

    private string StripLeadingNumeralDet(string rest)
    {
        if (!StartsWithNumeralDet(rest))
            return rest;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A lone numeral leaves an empty string, which IsCompactFormNp then rejects.
        return words.Length > 1 ? string.Join(' ', words.Skip(1)) : string.Empty;
    }

    private static bool IsCompactFormNp(string rest)
    {
        if (string.IsNullOrWhiteSpace(rest))
            return false;
        var wc = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Word count is measured after collapsing repeated spaces.
        return wc is >= 1 and <= 4;
    }

    private static string StripWriteTurnContinuation(string lower)
    {
        var cur = lower.TrimStart();
        // Strips at most two continuation prefixes, taking the first matching one each pass, and
        // stops early when a pass matches nothing.
        for (var i = 0; i < 2; i++)
        {
            var progressed = false;
            foreach (var prefix in WriteTurnContinuationPrefixes)
            {
                if (!cur.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                cur = cur[prefix.Length..].TrimStart();
                progressed = true;
                break;
            }
            if (!progressed)
                break;
        }
        return cur;
    }

    private static string StripTrailingPoliteness(string topic)
    {
        var stripped = topic;
        // Each suffix is tried once in list order against the already-shortened string. A suffix
        // can be removed after one earlier in the list, but not before it. Matching is
        // case-sensitive, so callers pass lowercase text.
        foreach (var suffix in TrailingPoliteness)
        {
            if (stripped.EndsWith(suffix, StringComparison.Ordinal))
                stripped = stripped[..^suffix.Length].TrimEnd();
        }
        return stripped;
    }

    public bool IsUnambiguousWriteLead(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Unlike ParseWriteRequest, no terminators are trimmed; only the start of the prompt
        // matters.
        var lower = StripWriteTurnContinuation(
            prompt.Trim().ToLowerInvariant());
        if (lower.Length == 0)
            return false;
        foreach (var lead in UnambiguousWriteLeads)
            if (lower.StartsWith(lead, StringComparison.Ordinal))
                return true;
        return false;
    }

    public bool IsUnambiguousWriteVerb(string verb)
    {
        ArgumentNullException.ThrowIfNull(verb);
        // Lowercased first, so "Write" and "WRITE" both match.
        return verb.ToLowerInvariant() switch
        {
            "write" or "wrote" or "draft" or "written" or "writing"
                or "compose" or "drafted" or "created" or "composed"
                or "drafting" or "creating" or "composing" or "create" => true,
            _ => false,
        };
    }

    public bool IsProgramOutputVerb(string verb)
    {
        ArgumentNullException.ThrowIfNull(verb);
        return verb.ToLowerInvariant() switch
        {
            "say" or "says" or "said" or "show" or "echo" or "saying"
                or "prints" or "showed" or "output" or "echoes" or "echoed"
                or "writes" or "print" or "shows" or "shown" or "write" or "wrote"
                or "printed" or "showing" or "display" or "outputs" or "echoing"
                or "written" or "writing" or "printing" or "displays" or "displayed"
                or "outputted" or "displaying" or "outputting" => true,
            _ => false,
        };
    }

    public bool IsCausativeDirectiveVerb(string verb)
    {
        ArgumentNullException.ThrowIfNull(verb);
        return verb.ToLowerInvariant() switch
        {
            "make" or "made" or "have" or "gets" or "lets" or "makes" or "making"
                or "having" or "gotten" or "has" or "had" or "get" or "got"
                or "let" or "getting" or "letting" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Exact, case-sensitive match, unlike the verb predicates above, which lowercase first.
    /// </summary>
    public bool IsUniversalQuantifier(string word) => word is "all" or "every" or "each";

    public bool IsPercentMarker(string word) => word is "percent" or "percentage" or "pct" or "%";

    public bool IsPriorStateGoalMarker(string word) =>
        word is "original" or "originally" or "initial" or "initially";

    public bool IsPriorStateGoalBigram(string first, string second) =>
        (first, second) is ("at", "first") or ("to", "begin") or ("to", "start");

    /// <summary>
    /// Returns +1 for words that mean an increase, -1 for a decrease, and 0 for anything else.
    /// </summary>
    public int ComparativeDirection(string word) => word switch
    {
        "more" or "greater" or "larger" or "higher" => +1,
        "less" or "fewer" or "lower" => -1,
        _ => 0,
    };

    public bool IsSecondaryDeterminer(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Matches a listed determiner, a number word, or any token starting with an ASCII digit
        // such as "3rd"; the empty string fails the digit check.
        return SecondaryDeterminers.Contains(word)
               || NumberWordValue(word) is not null
               || (word.Length > 0 && char.IsAsciiDigit(word[0]));
    }

    public string PersonKind => "person";

    public string PlaceKind => "place";

    public IReadOnlyDictionary<string, string> KindAnchorNouns => KindAnchorsLazy.Value;

    private static IReadOnlyDictionary<string, string> BuildKindAnchorsFromLexicon()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A later record with the same text overwrites an earlier one's kind.
        foreach (var (text, _) in Engine.Lexicon.Lexicon.Bundled.Records)
        {
            var kind = Engine.Lexicon.Lexicon.Bundled.SeedKindBucketOf(text);
            if (kind is not null)
                result[text] = kind;
        }
        // The fallback table is used only when no bundled record yields a kind bucket.
        if (result.Count == 0)
        {
            foreach (var (text, kind) in KindAnchorsLegacyFallback)
                result[text] = kind;
        }
        return result;
    }

    public string SectionSelfQuestionTemplate => "what is the {0} of {1}?";

    public bool? ClassifyAffirmation(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Trailing punctuation and spaces are removed before matching, so "Yes!" becomes "yes".
        var lower = prompt.Trim()
            .TrimEnd('!', '.', '?', ' ')
            .ToLowerInvariant();
        if (lower.Length == 0)
            return null;
        // Whole-phrase sets are checked before the first-word rule, so their entries take
        // precedence.
        if (Affirmations.Contains(lower))
            return true;
        if (Negations.Contains(lower))
            return false;
        // Splits on spaces and commas. "yes, do it" gives true and "no way" gives false, while ","
        // leaves no words, so first is null and the result is null.
        var first = lower.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (first is "yes" or "yeah" or "yep" or "yup")
            return true;
        if (first is "no" or "nope" or "nah")
            return false;
        return null;
    }

    public string WriteProposeStructureTemplate =>
        "I'm not fully confident about the structure of {0} — I only found one example to learn from. Would one with these sections make sense: {1}? (yes/no)";

    /// <summary>
    /// {0} is the form name, {1} the option list on its own line, and {2} the highest number a
    /// reply may choose.
    /// </summary>
    public string WriteProposeOptionsTemplate =>
        "I'm not fully confident about the structure of {0} — the examples I found don't agree. Would one of these section sets fit?\n{1}\nReply with a number from 1 to {2}, or no.";

    public string WriteProposalDeclinedTemplate =>
        "Understood — I won't guess at the structure of {0}. I'll learn it properly when better examples turn up.";

    public string WriteFormDeclineTemplate =>
        "I haven't learned the structure of {0} well enough to write one yet — I couldn't find a definition with enough examples to learn the pattern from.";

    public string WriteTopicDeclineTemplate =>
        "I learned the form, but I don't know enough about {0} yet to write about it.";

    // -- Language-specific predicates (language layer, not engine) ----------

    private static bool IsSyllableVowel(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';
}
