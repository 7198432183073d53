/*
 * Splits a prompt into lowercase tokens for the builtins. "%" is padded with spaces so "50%"
 * yields "50" and "%". Characters that are not ASCII letters or digits are cut from the end of
 * each non-operator token, and tokens left empty are dropped, so "what is 5 times 3?" gives what,
 * is, 5, times, 3.
 */
namespace Brabevex.Engine.Reason.Builtins;

internal static class BuiltinPromptNormalize
{
    public static List<string> Tokenize(string prompt)
    {
        return prompt.Replace("%", " % ", StringComparison.Ordinal)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Select(Clean)
            .Where(t => t.Length > 0)
            .ToList();
    }

    public static string LowerTrim(string prompt)
    {
        return TrimTrailingPunct(prompt.Trim()).ToLowerInvariant();
    }

    private static string Clean(string token)
    {
        var lowered = token.ToLowerInvariant();
        return IsOperatorSymbol(lowered) ? lowered : TrimTrailingPunct(lowered);
    }

    private static bool IsOperatorSymbol(string token) => token is "%" or "*" or "+" or "-" or "/" or "×" or "÷";

    /// <summary>
    /// Only trailing characters are cut, so "what's" keeps its apostrophe; a non-ASCII final letter
    /// is cut too.
    /// </summary>
    private static string TrimTrailingPunct(string s)
    {
        var end = s.Length;
        while (end > 0 && !char.IsAsciiLetterOrDigit(s[end - 1]))
        {
            end--;
        }

        return s[..end];
    }
}
