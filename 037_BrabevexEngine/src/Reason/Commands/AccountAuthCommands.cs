/*
 * Builds the sign-in, who-am-I and sign-out chat commands on top of the host's account adapter in
 * `CommandContext.AccountAuth`. Login takes two calls. The first, given an email, stores it
 * lowercased in `Session.PendingLoginEmail` and asks the adapter to start. A later `verify <code>`
 * call hands that stored email, the code and the session key to `Verify`. Only a successful result
 * with a non-empty account id sets `Session.AccountId`. Each intent matcher returns null for no
 * match and an empty string for a match without an argument.
 */
using System.Globalization;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// FenviNor account binding through a host-supplied <see cref="Brabevex.Engine.Reason.Tools.IAccountAuth"/>.
/// Built-in used by chat hosts to sign in without the write gate owning credentials.
/// </summary>
public static class AccountAuthCommands
{
    /// <summary>
    /// <c>/login</c> — email start then <c>verify &lt;code&gt;</c>. Host provides the adapter;
    /// without it the handler returns a friendly unavailable message.
    /// </summary>
    public static ChatCommand Login() => new(
        Slash: "login",
        Title: "Sign in",
        Description: "Sign in to FenviNor with an email verification code.",
        ArgHint: "<email> | verify <code>",
        Mutating: false,
        Handler: static (ctx, arg) => HandleLogin(ctx, arg),
        IntentMatcher: static (language, prompt) =>
        {
            var lower = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
            // "sign in " and "log in " need the trailing space, so a bare "sign in" returns null,
            // while a bare "sign me in" matches.
            if (!lower.StartsWith("sign me in", StringComparison.Ordinal)
                && !lower.StartsWith("sign in ", StringComparison.Ordinal)
                && !lower.StartsWith("log me in", StringComparison.Ordinal)
                && !lower.StartsWith("log in ", StringComparison.Ordinal))
                return null;
            // Example: "Log in verify 1234." is trimmed to "Log in verify 1234", leadWords is 2,
            // and `Split` with limit 3 gives ["Log", "in", "verify 1234"]. The remainder is kept
            // whole and in its original case.
            var leadWords = lower.StartsWith("sign me in", StringComparison.Ordinal)
                || lower.StartsWith("log me in", StringComparison.Ordinal) ? 3 : 2;
            // This splits the prompt with sentence terminators trimmed, so a final "." or "?" is
            // not kept on the argument.
            var parts = language.TrimSentenceTerminators(prompt.Trim()).Trim().Split(' ', leadWords + 1, StringSplitOptions.RemoveEmptyEntries);
            // "sign me in" alone yields an empty argument, which `HandleLogin` answers with usage
            // text.
            return parts.Length > leadWords ? parts[leadWords] : string.Empty;
        });

    /// <summary>
    /// <c>/whoami</c> / natural — report bound account or signed-out.
    /// </summary>
    public static ChatCommand WhoAmI() => new(
        Slash: "whoami",
        Title: "Who am I",
        Description: "Show whether this session is signed in.",
        ArgHint: string.Empty,
        Mutating: false,
        Handler: static (ctx, _) =>
        {
            // A whitespace-only account id is reported as signed out.
            if (!string.IsNullOrWhiteSpace(ctx.Session.AccountId))
                return CommandOutcome.OfAnswer(string.Format(
                    CultureInfo.InvariantCulture,
                    "Signed in as account {0}.",
                    ctx.Session.AccountId));
            return CommandOutcome.OfAnswer(
                "Not signed in. Use /login <email> to bind a FenviNor account.");
        },
        IntentMatcher: static (language, prompt) =>
        {
            var lower = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
            // Only these exact phrases match once terminators are trimmed, so "Who am I?" does but
            // "who am i now" does not.
            return lower is "who am i" or "whoami" or "am i signed in" or "am i logged in" ? string.Empty : null;
        });

    /// <summary>
    /// <c>/logout</c> — clears binding through the host adapter when available.
    /// </summary>
    public static ChatCommand Logout() => new(
        Slash: "logout",
        Title: "Sign out",
        Description: "Clear the FenviNor account binding for this session.",
        ArgHint: string.Empty,
        Mutating: false,
        Handler: static (ctx, _) =>
        {
            var key = SessionKey(ctx.Session);
            // Without an adapter the local session fields are still cleared below.
            ctx.AccountAuth?.Logout(key);
            ctx.Session.AccountId = null;
            ctx.Session.PendingLoginEmail = null;
            return CommandOutcome.OfAnswer("Signed out.");
        },
        IntentMatcher: static (language, prompt) =>
        {
            var lower = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
            return lower is "sign out" or "log out" or "logout" ? string.Empty : null;
        });

    private static CommandOutcome HandleLogin(CommandContext ctx, string arg)
    {
        // Checked before any parsing, so a host without an adapter never touches session state.
        if (ctx.AccountAuth is null)
            return CommandOutcome.OfAnswer(
                "Sign-in is not available on this host.");

        var trimmed = arg.Trim();
        if (trimmed.Length == 0)
            return CommandOutcome.OfAnswer("Usage: /login <email> then /login verify <code>.");

        var sessionKey = SessionKey(ctx.Session);
        // The prefix is tested on a lowercased copy, so "Verify 1234" works, and the code is
        // sliced from the original text.
        if (trimmed.ToLowerInvariant().StartsWith("verify ", StringComparison.Ordinal))
        {
            var token = trimmed["verify ".Length..].Trim();
            ctx.Tracer?.Record(Brabevex.Engine.Tracing.TraceKind.Write, "account auth: verify attempt (token redacted)");
            // With no earlier email step, `Verify` receives an empty email.
            var email = ctx.Session.PendingLoginEmail ?? string.Empty;
            var verified = ctx.AccountAuth.Verify(email, token, sessionKey);
            if (verified.Ok)
            {
                var accountId = verified.AccountId;
                // An Ok result without an account id still returns the adapter's message but
                // leaves the session unchanged.
                if (accountId is { Length: > 0 })
                {
                    ctx.Session.AccountId = accountId;
                    ctx.Session.PendingLoginEmail = null;
                }
            }

            return CommandOutcome.OfAnswer(verified.Message);
        }

        // The only email check is the presence of '@'.
        if (!trimmed.Contains('@', StringComparison.Ordinal))
            return CommandOutcome.OfAnswer("Provide an email: /login you@example.com");

        // The stored email is lowercased, but `StartLogin` receives the original casing, and
        // `Verify` later gets the lowercased copy.
        ctx.Session.PendingLoginEmail = trimmed.Trim().ToLowerInvariant();
        ctx.Tracer?.Record(Brabevex.Engine.Tracing.TraceKind.Write, "account auth: start login (email accepted, no token in trace)");
        var start = ctx.AccountAuth.StartLogin(trimmed.Trim(), sessionKey);
        return CommandOutcome.OfAnswer(start.Message);
    }

    /// <summary>
    /// Start, verify and logout all take their key from the session, so they share one key per
    /// session.
    /// </summary>
    private static string SessionKey(Session session) => session.AuthSessionKey;
}
