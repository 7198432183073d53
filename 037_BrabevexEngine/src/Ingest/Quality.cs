using Brabevex.Engine.Language;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Per-article quality gate. Rejects encyclopedia stub / list /
/// disambiguation / meta pages and produces a quality score in <c>[0, 1]</c>
/// for the manifest.
/// </summary>
public static class Quality
{
    /// <summary>Articles with fewer sentences than this are rejected as stubs.</summary>
    public const int MinSentences = 20;

    /// <summary>
    /// Heuristic quality check on a page of plain text. Rejects obvious
    /// encyclopedia boilerplate (list pages, disambiguation pages,
    /// translation/attribution stubs), pages that are too short, and pages
    /// that are mostly link/citation chrome.
    /// </summary>
    public static (float Quality, RejectReason? Reject) Assess(string text, string source)
    {
        // Null checks run here so a null argument fails before a new English pack is built.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(source);
        return AssessWithLanguage(text, source, new English());
    }

    /// <summary>
    /// Same as <see cref="Assess(string, string)"/> but parameterised on the
    /// active <see cref="ILanguage"/> so wiki attribution stubs are detected
    /// in the pack's own language.
    /// </summary>
    public static (float Quality, RejectReason? Reject) AssessWithLanguage(
        string text, string source, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(language);

        // Lowercased once so every source check below matches case-insensitively, e.g. "List_of_"
        // and "list_of_" alike.
        string lowerSrc = source.ToLowerInvariant();
        if (lowerSrc.Contains("_(disambiguation)", StringComparison.Ordinal)
            || lowerSrc.EndsWith("/disambiguation", StringComparison.Ordinal))
        {
            return (0.0f, RejectReason.Disambiguation.Instance);
        }

        // Only treat a page as a chrome/list article when the *source path*
        // says so — Wikipedia-only. A literature corpus (Gutenberg) may
        // legitimately contain a book whose URL happens to start with
        // "List_of_", and rejecting it as chrome would silently deny the
        // model literary text.
        if (lowerSrc.Contains("/list_of_", StringComparison.Ordinal)
            || lowerSrc.Contains("/lists_of_", StringComparison.Ordinal))
        {
            return (0.0f, RejectReason.ListArticle.Instance);
        }

        // Whitespace-only text counts as empty and is rejected before any language work runs.
        if (text.Trim().Length == 0)
        {
            return (0.0f, RejectReason.ParseFailed.Instance);
        }

        // A meta verdict from the language pack is returned as is, with quality zero.
        RejectReason? meta = language.DetectMetaArticle(text);
        if (meta is not null)
        {
            return (0.0f, meta);
        }

        IReadOnlyList<string> sentences = language.SplitSentences(text);
        int sentCount = sentences.Count;
        if (sentCount < MinSentences)
        {
            // A stub still gets a partial score equal to its share of the minimum, e.g. 5
            // sentences give 5 / 20 = 0.25.
            return (sentCount / (float)MinSentences, new RejectReason.TooShort(sentCount, MinSentences));
        }

        // Link-density check: count "[[" markers (the Wikipedia link syntax);
        // sources without that syntax end up with a density of zero.
        int linkChars = 0;
        int searchIndex = 0;
        while (true)
        {
            // Starting past the previous match means overlapping runs like "[[[" count once.
            int idx = text.IndexOf("[[", searchIndex, StringComparison.Ordinal);
            if (idx < 0) break;
            // Only the two marker characters count, not the link text, so density grows by 2 per
            // link.
            linkChars += 2;
            searchIndex = idx + 2;
        }

        // Never zero here because empty text was rejected above; the guard keeps the division
        // defined anyway.
        int denom = Math.Max(text.Length, 1);
        // Density is a whole percentage in 0..100, truncated by the byte cast, e.g. 60 markers in
        // 1,000 characters give 120 / 1000 * 100 = 12.
        var density = (byte)Math.Clamp((linkChars / (float)denom) * 100f, 0f, 100f);
        // Passing this needs more than half the characters to be "[[" markers, so it only fires on
        // text that is almost nothing but link openers.
        if (density > 50)
        {
            return (0.1f, new RejectReason.LinkHeavy(density));
        }

        // The score reaches 1.0 at 100 sentences, e.g. 40 sentences score 0.4; pages here always
        // have at least 20, so the floor is 0.2.
        float q = Math.Min(sentCount / 100.0f, 1.0f);
        return (q, null);
    }

    /// <summary>
    /// Per-sentence verdict for the corpus quality gate. A sentence is
    /// <see cref="SentenceVerdict.Chrome"/> when the language's
    /// <see cref="ILanguage.IsChromeSentence"/> fires. It is
    /// <see cref="SentenceVerdict.Keep"/> when it holds a verb-like word and
    /// at least three alphabetic words; otherwise it is
    /// <see cref="SentenceVerdict.Chrome"/> below four alphabetic words and
    /// <see cref="SentenceVerdict.NoFiniteVerb"/> from four on.
    /// </summary>
    public static SentenceVerdict AssessSentence(string sentence, ILanguage language, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(vocab);

        // Language-specific chrome wins over every word-level test below.
        if (language.IsChromeSentence(sentence))
        {
            return SentenceVerdict.Chrome.Instance;
        }

        int alphaWords = CountAlphaWords(sentence);

        bool hasVerbLike = false;
        foreach (string word in language.SplitWords(sentence))
        {
            // Pure punctuation tokens are skipped so they never reach the vocabulary or
            // classifier.
            if (!word.Any(char.IsLetterOrDigit)) continue;
            if (HasVerbCharacter(word, language, vocab))
            {
                hasVerbLike = true;
                break;
            }
        }

        if (hasVerbLike && alphaWords >= 3)
        {
            return SentenceVerdict.Keep.Instance;
        }

        // Short verbless fragments are treated as chrome; longer ones are kept apart as lacking a
        // verb.
        return alphaWords < 4
            ? SentenceVerdict.Chrome.Instance
            : SentenceVerdict.NoFiniteVerb.Instance;
    }

    private static int CountAlphaWords(string sentence)
    {
        int count = 0;
        // Counts space-separated tokens holding at least one ASCII letter, so "3rd" counts and
        // accented-only words do not.
        foreach (string token in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            for (int k = 0; k < token.Length; k++)
            {
                if (char.IsAsciiLetter(token[k]))
                {
                    count++;
                    break;
                }
            }
        }
        return count;
    }

    private static bool HasVerbCharacter(string word, ILanguage language, Vocab.Vocab vocab)
    {
        string wordLower = word.ToLowerInvariant();

        // The vocabulary is consulted first; the language classifier and heuristic are the
        // fallback for unknown or non-verb entries.
        if (vocab.TryGetId(wordLower, out uint wid))
        {
            var cls = vocab.Class(wid);
            if (cls is Tokens.OpClass.Verb or Tokens.OpClass.Aux)
            {
                return true;
            }
            if (vocab.IsVerbForm(wid))
            {
                return true;
            }
        }

        Tokens.OpClass classified = language.Classify(wordLower);
        if (classified is Tokens.OpClass.Verb or Tokens.OpClass.Aux)
        {
            return true;
        }

        return language.IsLikelyVerb(wordLower);
    }
}
