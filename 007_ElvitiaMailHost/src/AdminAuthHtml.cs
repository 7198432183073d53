using System.Net;

namespace Elvitia.Mail.Host;

/// <summary>The two sign-in pages of the console: ask for an e-mail, then for the one-time code.</summary>
internal static class AdminAuthHtml
{
    /// <summary>
    /// The email is echoed back, encoded, so a failed attempt keeps what was typed.
    /// </summary>
    public static string Login(ServeOptions options, string? email = null, string? error = null) =>
        Page(options, "Sign in", "Account owners and Fenvinor admins sign in with a one-time code.", error,
            "<form method=\"post\" action=\"/admin/login\">" +
            "<label for=\"email\">E-mail</label>" +
            $"<input id=\"email\" name=\"email\" type=\"email\" required autofocus value=\"{Enc(email)}\">" +
            "<button class=\"srv-btn primary\" type=\"submit\">Send code</button></form>");

    /// <summary>
    /// The hidden field carries the address to /admin/verify, because the form asks only for the
    /// code. The email is encoded here because Page inserts the lead as raw HTML.
    /// </summary>
    public static string Code(ServeOptions options, string email, string? error = null) =>
        Page(options, "Enter your code", $"We sent a one-time code to {Enc(email)}.", error,
            "<form method=\"post\" action=\"/admin/verify\">" +
            $"<input type=\"hidden\" name=\"email\" value=\"{Enc(email)}\">" +
            "<label for=\"code\">Code</label>" +
            "<input id=\"code\" name=\"code\" required autofocus autocomplete=\"one-time-code\" inputmode=\"numeric\">" +
            "<button class=\"srv-btn primary\" type=\"submit\">Sign in</button></form>" +
            "<p class=\"alt\"><a href=\"/admin\">Use another address</a></p>");

    /// <summary>
    /// leadHtml goes in unencoded, so callers must encode anything user-supplied within it. The
    /// title and error are encoded here.
    /// </summary>
    private static string Page(ServeOptions options, string title, string leadHtml, string? error, string formHtml) =>
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        $"<title>{Enc(title)} — {Enc(options.EffectiveHostname)}</title>" +
        "<link rel=\"stylesheet\" href=\"/css/mail.css\"></head><body>" +
        "<div class=\"auth-body\"><div class=\"card\"><div class=\"brand\">ELVITIA MAIL</div>" +
        $"<h1>{Enc(title)}</h1><p class=\"lead\">{leadHtml}</p>" +
        (string.IsNullOrWhiteSpace(error) ? "" : $"<p class=\"err\">{Enc(error)}</p>") +
        formHtml + "</div></div></body></html>";

    /// <summary>
    /// Null encodes as an empty string, so optional values render as empty attributes.
    /// </summary>
    private static string Enc(string? value) => WebUtility.HtmlEncode(value ?? "");
}
