namespace Brabevex.Engine.Ingest;

using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

/// <summary>
/// Language-neutral copula-frame extraction. A frame (subject, value) is produced when a
/// copula verb — <see cref="ILanguage.CopulaVerbs"/> — separates a subject block from a
/// value block, e.g. "<c>Rust is a systems language</c>". Because it keys on the
/// language's own copula tokens rather than English function words, the same
/// extraction runs over any language's text (§11.4 step 6).
/// </summary>
public static class Frames
{
    public sealed record Frame(string SubjectSurface, string ValueSurface);

    public static IReadOnlyList<Frame> ExtractFrames(
        IReadOnlyList<string> words,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(language);

        // Subject, copula and value need at least one token each.
        if (words.Count < 3)
            return Array.Empty<Frame>();

        IReadOnlyList<string> copulae = language.CopulaVerbs;

        int copulaIdx = -1;
        // Only the first copula in the sentence is used, so at most one frame is ever returned.
        for (int i = 0; i < words.Count; i++)
        {
            string lower = words[i].ToLowerInvariant();
            // Copula entries are compared ordinally against the lowercased word, so they must
            // already be lowercase.
            if (copulae.Any(c => string.Equals(c, lower, StringComparison.Ordinal)))
            {
                copulaIdx = i;
                break;
            }
        }

        // A copula at either end leaves no room for a subject or a value.
        if (copulaIdx < 0 || copulaIdx == 0 || copulaIdx == words.Count - 1)
            return Array.Empty<Frame>();

        // The subject grows leftward from the copula and stops at the first non-subject token or
        // at a sentence terminal.
        int subjectStart = copulaIdx;
        while (subjectStart > 0 && IsSubjectToken(words[subjectStart - 1], language))
            subjectStart--;

        if (subjectStart == copulaIdx)
            return Array.Empty<Frame>();

        string subjectSurface = string.Join(
            ' ',
            words.Skip(subjectStart).Take(copulaIdx - subjectStart));

        // Subjects made only of Memory/Drift-class words are dropped, so "it is big" gives
        // nothing.
        if (IsPronounOnly(subjectSurface, language))
            return Array.Empty<Frame>();

        IReadOnlyList<string> determiners = language.ValueDeterminers;
        // Leading determiners are skipped, so in "Rust is a systems language" the value starts at
        // "systems".
        int valueStart = copulaIdx + 1;
        while (valueStart < words.Count)
        {
            string lower = words[valueStart].ToLowerInvariant();
            if (!determiners.Any(d => string.Equals(d, lower, StringComparison.Ordinal)))
                break;
            valueStart++;
        }

        if (valueStart >= words.Count)
            return Array.Empty<Frame>();

        // The value runs to a sentence terminal, a conjunction or soft punctuation, or the end of
        // the words.
        int valueEnd = valueStart;
        while (valueEnd < words.Count)
        {
            string w = words[valueEnd];
            if (language.IsSentenceTerminal(w) || IsValueStop(w, language))
                break;
            valueEnd++;
        }

        if (valueEnd == valueStart)
            return Array.Empty<Frame>();

        string valueSurface = string.Join(
            ' ',
            words.Skip(valueStart).Take(valueEnd - valueStart));

        return new[] { new Frame(subjectSurface, valueSurface) };
    }

    /// <summary>
    /// Subject tokens run backward from the copula: content words, definitions, groupings and
    /// unknown words. Sentence terminals and other word classes end the run.
    /// </summary>
    private static bool IsSubjectToken(string w, ILanguage language)
    {
        if (language.IsSentenceTerminal(w))
            return false;

        string lower = w.ToLowerInvariant();
        OpClass cls = language.Classify(lower);
        return cls is OpClass.Unknown
            or (>= OpClass.CommonNoun and <= OpClass.Adverb);
    }

    private static bool IsPronounOnly(string surface, ILanguage language)
    {
        foreach (string part in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string lower = part.ToLowerInvariant();
            OpClass cls = language.Classify(lower);

            // Only the Pron class counts as pronouns here.
            bool isPronoun = cls is OpClass.Pron or OpClass.Pron;

            if (!isPronoun)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Frame value runs forward from the copula body; conjunctions and soft punctuation
    /// stop the run.
    /// </summary>
    private static bool IsValueStop(string w, ILanguage language)
    {
        string lower = w.ToLowerInvariant();
        OpClass cls = language.Classify(lower);
        return cls is OpClass.Conj or OpClass.PunctSoft;
    }
}
