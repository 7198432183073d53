namespace Brabevex.Engine.Research;

/// <summary>
/// Substitution guard sibling of <see cref="SourceSubjectGate"/>, sharing
/// its "fail open" instinct: if we cannot confidently say a page has
/// drifted off the research subject, treat it as on-subject.
///
/// <para><b>The detection.</b> In a focused article about topic X, X is the
/// dominant noun phrase. So we sample the document for occurrences of the
/// subject's longest single word; if that count per 10,000 characters falls
/// below <see cref="MinMentionsPer10K"/> across a body of at least
/// <see cref="MinLengthToJudge"/> characters, the document is about
/// something else.</para>
/// </summary>
public static class SubjectDensityGate
{
    /// <summary>
    /// The minimum-frequency signal for a subject: mentions of the subject's
    /// longest word per 10,000 chars of body.
    /// </summary>
    public const double MinMentionsPer10K = 1.5;

    /// <summary>
    /// Bodies shorter than this skip the gate (a stub is small by nature,
    /// and short bodies cannot disambiguate dominant-topic from subject).
    /// </summary>
    public const int MinLengthToJudge = 4000;

    /// <summary>
    /// Occurrences of the subject's longest word in <paramref name="text"/>,
    /// per 10,000 characters of body. Zero for an empty body; positive
    /// infinity when the longest word is shorter than three characters, too
    /// short to judge. Exposed so tests and diagnostics can read the same
    /// number the gate uses.
    /// </summary>
    public static double Density(string text, string subject)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(subject);
        // An empty body gives 0 rather than a division by zero; IsAboutSubject never reaches this,
        // since empty text is below MinLengthToJudge.
        if (text.Length == 0) return 0.0;
        var probe = LongestWord(subject);
        // Probes under three characters match too much incidental text to measure, so the gate
        // passes them.
        if (probe.Length < 3) return double.PositiveInfinity;
        // Example: 3 mentions in 20,000 characters gives 3 / 2.0 = 1.5, exactly the threshold,
        // which passes.
        return CountOccurrences(text, probe) / (text.Length / 10000.0);
    }

    /// <summary>
    /// True when the body is too short to judge, or the subject's density
    /// reaches <see cref="MinMentionsPer10K"/>.
    /// </summary>
    public static bool IsAboutSubject(string text, string subject)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(subject);
        // Example: a 3,999-character body always passes, whatever its content.
        if (text.Length < MinLengthToJudge) return true;
        return Density(text, subject) >= MinMentionsPer10K;
    }

    static string LongestWord(string subject)
    {
        var longest = string.Empty;
        var start = -1;
        // Running to i == Length flushes a word that ends the string. On equal lengths the first
        // word is kept, because the comparison is strict.
        for (int i = 0; i <= subject.Length; i++)
        {
            var inWord = i < subject.Length && char.IsLetterOrDigit(subject[i]);
            if (inWord && start < 0)
            {
                start = i;
            }
            else if (!inWord && start >= 0)
            {
                if (i - start > longest.Length) longest = subject[start..i];
                start = -1;
            }
        }
        return longest.ToLowerInvariant();
    }

    static int CountOccurrences(string text, string probe)
    {
        int count = 0;
        int cursor = 0;
        while (true)
        {
            int i = text.IndexOf(probe, cursor, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            count++;
            // Matches do not overlap: probe "aaa" counts once in "aaaa".
            cursor = i + probe.Length;
        }
        return count;
    }
}
