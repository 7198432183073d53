using Brabevex.Engine.Compose;

namespace Brabevex.Engine.Reason;

/// <summary>Trailing <c>/simple</c> suffix — caps the turn plan at <see cref="Register.Simple"/> (plain-speech redirect).</summary>
public static class RegisterDirective
{
    /// <summary>Suffix "/simple", matched case-insensitively like <c>/brief</c>.</summary>
    public const string SimpleSuffix = "/simple";

    /// <summary>Strips trailing simple directive; sets <see cref="Session.Register"/> — mutations on Session only.</summary>
    public static string Apply(Session session, string prompt)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        var trimmed = prompt.TrimEnd();
        // The caller's prompt is returned untouched, including trailing whitespace, when no
        // directive is present.
        if (!trimmed.EndsWith(SimpleSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return prompt;
        }

        // Register is set before stripping; repeated suffixes set it again with the same value.
        session.Register = Register.Simple;
        var end = trimmed.Length - SimpleSuffix.Length;
        // Whitespace before the suffix is trimmed too, so "question /simple" leaves "question".
        return trimmed[..end].TrimEnd();
    }
}
