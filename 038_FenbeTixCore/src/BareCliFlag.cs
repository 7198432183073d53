/*
 * Recognizes help flags and bare double-dash flag tokens in free text, and can reject a text field
 * whose whole trimmed value looks like such a flag.
 */
namespace FenbeTix.Core;

/// <summary>
/// Some LLM wrappers stuff flags into a single positional string. Shared with the CLI.
/// </summary>
public static class BareCliFlag
{
    public static bool IsHelpFlag(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        return t is "--help" or "-h" or "-?" or "/?";
    }

    public static bool ContainsHelpFlag(IEnumerable<string> args)
        => args.Any(IsHelpFlag);

    public static bool IsMatch(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // A match needs at least one character after the two leading dashes, so a lone "--" is not
        // treated as a flag.
        if (t.Length < 3 || !t.StartsWith("--", StringComparison.Ordinal)) return false;
        foreach (var c in t)
            if (char.IsWhiteSpace(c)) return false;
        // From index 2 on, only letters, digits and dashes are allowed, so "--dry-run" matches
        // while "--x=1" does not.
        for (var i = 2; i < t.Length; i++)
        {
            var c = t[i];
            if (!(char.IsLetterOrDigit(c) || c == '-')) return false;
        }
        return true;
    }

    public static void ThrowIfMatch(string? text, string fieldLabel = "Name")
    {
        if (!IsMatch(text)) return;
        throw new ArgumentException(
            $"{fieldLabel} looks like a CLI flag (\"{text!.Trim()}\"), not real text. " +
            "For help, run: dg help   (subcommand --help is not supported)");
    }
}
