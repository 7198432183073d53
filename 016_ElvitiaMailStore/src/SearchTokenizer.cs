namespace Elvitia.Mail.Store;

/// <summary>
/// Split text into lowercase search tokens.
///
/// Rule: lowercase alphanumeric runs, each dropped under two characters,
/// each capped at 64 so one malformed base64 blob cannot bloat the index.
/// The distinct token total per call is capped at <see cref="MaxTokens"/>.
/// </summary>
public static class SearchTokenizer
{
    public const int MaxTokens = 200;

    public static IEnumerable<string> Tokenize(params string?[] parts)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part))
                continue;

            var start = -1;

            // The loop runs one past the end so the sentinel closes a trailing run.
            for (var i = 0; i <= part.Length; i++)
            {
                var ch = i < part.Length ? part[i] : '\0';
                var tokenChar = i < part.Length && char.IsLetterOrDigit(ch);

                if (tokenChar)
                {
                    if (start < 0)
                        start = i;

                    continue;
                }

                if (start < 0)
                    continue;

                var candidate = part[start..i].ToLowerInvariant();
                start = -1;

                if (candidate.Length < 2)
                    continue;

                // Deduplication happens after truncation, so runs that share their first 64
                // characters yield one token.
                if (candidate.Length > 64)
                    candidate = candidate[..64];

                // "Re: RE: a Hi!" yields "re" and "hi" only.
                if (!seen.Add(candidate))
                    continue;

                yield return candidate;

                // The cap counts across all parts. The 200th distinct token is yielded, then
                // iteration stops.
                if (seen.Count >= MaxTokens)
                    yield break;
            }
        }
    }
}
