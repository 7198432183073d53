namespace Brabevex.Engine.Reason;

/// <summary>Applies trailing mode toggles to prompt text; mutates <see cref="Session"/> only.</summary>
public static class PromptDirectives
{
    /// <summary>Strips known trailing toggles from <paramref name="prompt"/>, updating <paramref name="session"/> flags in order.</summary>
    public static string Apply(Session session, string prompt)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        var cur = prompt;
        while (true)
        {
            // Brief is stripped before simple on each pass, and the loop repeats until nothing
            // changes, so stacked suffixes like "x /simple /brief" all apply in any order.
            var n = RegisterDirective.Apply(session, BriefDirective.Apply(session, cur));
            // Ordinal equality ends the loop once neither directive strips anything; each pass
            // either shortens the text or returns.
            if (string.Equals(n, cur, StringComparison.Ordinal))
            {
                return n;
            }

            cur = n;
        }
    }
}
