namespace Brabevex.Engine.Decode;

/// <summary>
/// Shared FNV-1a hash used to compare prompt/answer identity independent
/// of surface case.
/// </summary>
public static class SentenceHash
{
    /// <summary>
    /// FNV-1a 64-bit hash over <paramref name="s"/>'s UTF-8 bytes, with
    /// ASCII A-Z lowercased at the byte level. Non-ASCII codepoints are
    /// passed through unchanged.
    /// </summary>
    public static ulong Compute(string s)
    {
        ArgumentNullException.ThrowIfNull(s);

        // Standard FNV-1a 64-bit offset basis and prime.
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        ulong h = FnvOffset;
        Span<byte> utf8 = stackalloc byte[4];
        for (int idx = 0; idx < s.Length; idx++)
        {
            char c = s[idx];
            // Only ASCII A-Z is folded; other letters keep their case, so "É" and "é" hash
            // differently.
            char lower = (c >= 'A' && c <= 'Z') ? (char)(c + 32) : c;
            // For ASCII the char value equals its one UTF-8 byte, so it is hashed directly without
            // encoding.
            if (lower < 128)
            {
                h ^= (byte)lower;
                h *= FnvPrime;
            }
            else
            {
                System.Text.Rune rune;
                // A valid surrogate pair is consumed as one code point, advancing idx past the low
                // half.
                if (char.IsHighSurrogate(lower) && idx + 1 < s.Length && char.IsLowSurrogate(s[idx + 1]))
                    rune = new System.Text.Rune(lower, s[++idx]);
                else if (char.IsSurrogate(lower))
                    rune = System.Text.Rune.ReplacementChar;
                else
                    rune = new System.Text.Rune(lower);
                // Four bytes cover any scalar value's UTF-8 encoding.
                int n = rune.EncodeToUtf8(utf8);
                for (int k = 0; k < n; k++)
                {
                    h ^= utf8[k];
                    h *= FnvPrime;
                }
            }
        }
        return h;
    }
}
