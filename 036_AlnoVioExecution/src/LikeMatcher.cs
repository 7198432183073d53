/*
 * Matches a string against a LIKE pattern in one left-to-right pass, backtracking only to the most
 * recent % when a later character fails. Characters are compared ordinally, so matching is
 * case-sensitive.
 */
namespace AlnoVio.Execution;

/// <summary>
/// SQL <c>LIKE</c> wildcard matching using <c>%</c> and <c>_</c>.
/// </summary>
public static class LikeMatcher
{
    /// <summary>Return whether the given value matches the given SQL LIKE pattern.</summary>
    public static bool Matches(string value, string pattern, char escape = '\0')
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(pattern);
        var valueIndex = 0;
        var patternIndex = 0;
        // starIndex is the last % seen (-1 for none), and matchIndex is the value position that %
        // started absorbing from.
        var starIndex = -1;
        var matchIndex = 0;
        while (valueIndex < value.Length)
        {
            var escaped = false;
            var patternCharacter = patternIndex < pattern.Length ? pattern[patternIndex] : '\0';
            // An escape followed by a character makes that character literal. An escape as the
            // last pattern character is compared as itself.
            if (escape != '\0' && patternCharacter == escape && patternIndex + 1 < pattern.Length)
            {
                patternCharacter = pattern[patternIndex + 1];
                escaped = true;
            }
            var literal = patternIndex < pattern.Length && (escaped || patternCharacter is not ('%' or '_'));
            if (literal && patternCharacter == value[valueIndex])
            {
                patternIndex += escaped ? 2 : 1;
                valueIndex++;
                continue;
            }
            if (patternIndex < pattern.Length && !escaped && patternCharacter == '_')
            {
                patternIndex++;
                valueIndex++;
                continue;
            }
            if (patternIndex < pattern.Length && !escaped && patternCharacter == '%')
            {
                starIndex = patternIndex;
                matchIndex = valueIndex;
                patternIndex++;
                continue;
            }
            // On a mismatch, the last % takes one more value character and the pattern after it is
            // retried. For "abcd" against "a%d", the % grows over b, then c, before d matches.
            if (starIndex >= 0)
            {
                patternIndex = starIndex + 1;
                valueIndex = ++matchIndex;
                continue;
            }
            return false;
        }
        while (patternIndex < pattern.Length && pattern[patternIndex] == '%') patternIndex++;
        // The value is used up, so the match holds only if the pattern is too, with trailing %
        // skipped as empty text.
        return patternIndex == pattern.Length;
    }
}
