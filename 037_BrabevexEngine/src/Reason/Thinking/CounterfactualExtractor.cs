/*
 * Pulls the subject, other named entities and qualifier words out of a counterfactual question.
 * Extract matches the language's counterfactual prefixes against a lowercased copy of the prompt,
 * then picks the subject from the remaining tokens using vocabulary classes and stored compounds.
 * It rescans the same remainder in its original case for capitalised phrases, and scans it again
 * for known two-word compounds, to collect context entities. The longer words after the subject
 * become the qualifier, and a step that finds nothing returns null.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public static class CounterfactualExtractor {
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        ArticleStore Articles);

    /// <summary>
    /// Subject is lowercase text taken from the prompt tokens. ContextEntities keep the prompt's
    /// spelling for capitalised phrases and are lowercase for compound pairs. Qualifier holds the
    /// lowercase words of four or more characters that follow the subject.
    /// </summary>
    public sealed record Result(
        string Subject,
        IReadOnlyList<string> ContextEntities,
        IReadOnlyList<string> Qualifier);

    public static Result? Extract(Context ctx, ILanguage language, string prompt) {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);

        var cleaned = language.TrimSentenceTerminators(prompt.Trim());
        var lower = cleaned.ToLowerInvariant();

        var rest = string.Empty;
        // The first matching prefix wins, so list order decides between overlapping prefixes.
        foreach (var prefix in language.CounterfactualQuestionPrefixes) {
            if (lower.StartsWith(prefix, StringComparison.Ordinal)) {
                rest = lower[prefix.Length..];
                break;
            }
        }
        // A prompt with no matching prefix, or one that is only the prefix, leaves rest empty and
        // yields null.
        if (rest.Length == 0) return null;

        // Tokens made only of punctuation are dropped, so the indices below refer to this filtered
        // array.
        var tokens = rest
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Any(char.IsLetterOrDigit))
            .ToArray();
        if (tokens.Length == 0) return null;

        var subjStart = 0;
        // Skips leading function words; if every token is one, the last token becomes the start.
        for (var i = 0; i < tokens.Length; i++) {
            if (!IsFunctionWord(ctx.Vocab, tokens[i])) { subjStart = i; break; }
            if (i == tokens.Length - 1) subjStart = i;
        }

        var subject = string.Empty;
        var afterSubject = 0;
        var starts = new List<int> { subjStart };
        for (var i = subjStart + 1; i < tokens.Length; i++) starts.Add(i);
        // Later starts are tried only at proper nouns, longest span first, up to four tokens.
        // Example: with the tokens the, roman, empire, never, fell, subjStart is 1. If "roman
        // empire" is a content-class compound, it becomes the subject, afterSubject is 3, and
        // never and fell form the qualifier.
        foreach (var start in starts) {
            if (start > subjStart && !IsProperNoun(ctx.Vocab, tokens[start])) continue;
            var remaining = tokens.Length - start;
            var maxLen = Math.Min(4, remaining);
            var found = false;
            for (var len = maxLen; len >= 1; len--) {
                var candidate = string.Join(' ', tokens, start, len);
                // A single word must be known to the vocabulary or compounds and must also be a
                // proper noun; at later starts that was checked already.
                if (len == 1) {
                    if (!ctx.Vocab.TryGetId(candidate, out _) && !ctx.Compounds.TryLookup(candidate).HasValue) continue;
                    if (start == subjStart && !IsProperNoun(ctx.Vocab, candidate)) continue;
                    subject = candidate;
                    afterSubject = start + 1;
                    found = true;
                    break;
                }
                // Spans of two or more words must be stored compounds whose known words are all
                // nouns or adjectives.
                if (!ctx.Compounds.TryLookup(candidate).HasValue) continue;
                if (!IsContentClassCompound(ctx.Vocab, candidate)) continue;
                subject = candidate;
                afterSubject = start + len;
                found = true;
                break;
            }
            if (found) break;
        }
        if (subject.Length == 0) return null;

        var subjectWords = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in subject.Split(' ', StringSplitOptions.RemoveEmptyEntries)) subjectWords.Add(w.ToLowerInvariant());

        // The prefix is cut from the original-case text so capitalisation is available; the slice
        // reuses the prefix length measured on the lowercased copy.
        var cleanedPrompt = cleaned;
        foreach (var prefix in language.CounterfactualQuestionPrefixes) {
            if (cleaned.ToLowerInvariant().StartsWith(prefix, StringComparison.Ordinal)) {
                cleanedPrompt = cleaned[prefix.Length..];
                break;
            }
        }

        var contextEntities = new List<string>();
        var rawTokens = cleanedPrompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < rawTokens.Length; i++) {
            // A capitalised token of at least four letters, digits or hyphens starts a phrase,
            // unless it is the subject or one of its words.
            var raw = CleanWord(rawTokens[i]);
            if (raw.Length < 4) continue;
            if (!char.IsAsciiLetterUpper(raw[0])) continue;
            var lowered = raw.ToLowerInvariant();
            if (lowered == subject || subjectWords.Contains(lowered)) continue;

            var phraseEnd = i + 1;
            // Extends over following capitalised tokens of two or more characters.
            for (var j = i + 1; j < rawTokens.Length; j++) {
                var next = CleanWord(rawTokens[j]);
                if (next.Length < 2) break;
                if (!char.IsAsciiLetterUpper(next[0])) break;
                phraseEnd = j + 1;
            }

            string phrase;
            if (phraseEnd > i + 1) {
                var joined = new List<string>();
                for (var k = i; k < phraseEnd; k++) joined.Add(CleanWord(rawTokens[k]));
                phrase = string.Join(' ', joined);
            } else {
                phrase = raw;
            }

            var phraseLower = phrase.ToLowerInvariant();
            // A phrase counts if it is a compound, a single vocabulary word, or some article
            // subject's display name.
            var matches = ctx.Compounds.TryLookup(phraseLower).HasValue
                || (phraseEnd == i + 1 && ctx.Vocab.TryGetId(phraseLower, out _))
                || ArticleSubjectMatches(ctx, phrase);
            // Whatever the outcome, i jumps past the whole phrase, so its inner words are not
            // tried on their own.
            if (!matches) {
                i = phraseEnd - 1;
                continue;
            }
            if (contextEntities.Any(c => string.Equals(c, phrase, StringComparison.OrdinalIgnoreCase))) {
                i = phraseEnd - 1;
                continue;
            }
            contextEntities.Add(phrase);
            i = phraseEnd - 1;
        }

        // Adjacent lowercase pairs with edge punctuation stripped are added when both words have
        // four or more characters and the pair is a stored compound not already listed.
        var biwords = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i + 1 < biwords.Length; i++) {
            var left = StripNonAlnum(biwords[i]);
            var rightRaw = biwords[i + 1];
            var right = StripNonAlnum(rightRaw);
            var combined = $"{left} {right}";
            if (combined.Split(' ').Any(w => w.Length < 4)) continue;
            if (combined == subject || subjectWords.Contains(combined)) continue;
            var phraseLower = combined.ToLowerInvariant();
            if (contextEntities.Any(c => string.Equals(c.ToLowerInvariant(), phraseLower, StringComparison.Ordinal))) continue;
            if (!ctx.Compounds.TryLookup(phraseLower).HasValue) continue;
            contextEntities.Add(combined);
        }

        // Skips the subject tokens, so short words such as had are dropped.
        var qualifier = tokens.Skip(afterSubject).Where(t => t.Length >= 4).ToList();
        return new Result(subject, contextEntities, qualifier);
    }

    private static bool IsFunctionWord(Vocab.Vocab vocab, string token) {
        // Words the vocabulary lacks are never treated as function words.
        if (!vocab.TryGetId(token, out var id)) return false;
        var cls = vocab.Class(id);
        return cls is OpClass.Prep
            or OpClass.Det
            or OpClass.Aux
            or OpClass.Conj
            or OpClass.Pron
            or OpClass.Adverb
            or OpClass.Aux;
    }

    private static bool IsProperNoun(Vocab.Vocab vocab, string token) {
        if (!vocab.TryGetId(token, out var id)) return false;
        return vocab.Class(id) == OpClass.ProperNoun;
    }

    private static bool IsContentClassCompound(Vocab.Vocab vocab, string surface) {
        foreach (var w in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            var lowered = w.ToLowerInvariant();
            // Unknown words are ignored, so a compound made only of unknown words passes.
            if (!vocab.TryGetId(lowered, out var id)) continue;
            var c = vocab.Class(id);
            if (c is OpClass.CommonNoun or OpClass.ProperNoun or OpClass.Adjective) continue;
            return false;
        }
        return true;
    }

    private static bool ArticleSubjectMatches(Context ctx, string phrase) {
        foreach (var art in ctx.Articles.All) {
            var id = art.Subject.SurfaceId;
            // The compound display is preferred, falling back to the vocabulary display for the
            // same id.
            var s = ctx.Compounds.Get(id)?.Display ?? ctx.Vocab.Display(id);
            if (string.Equals(s, phrase, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Removes every character except letters, digits and hyphens anywhere in the token, whereas
    /// StripNonAlnum only trims the ends.
    /// </summary>
    private static string CleanWord(string token) {
        var sb = new System.Text.StringBuilder(token.Length);
        foreach (var c in token)
            if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
        return sb.ToString();
    }

    private static string StripNonAlnum(string token) {
        var start = 0;
        for (; start < token.Length && !char.IsLetterOrDigit(token[start]); start++) { }
        var end = token.Length;
        for (; end > start && !char.IsLetterOrDigit(token[end - 1]); end--) { }
        return start >= end ? string.Empty : token[start..end];
    }
}
