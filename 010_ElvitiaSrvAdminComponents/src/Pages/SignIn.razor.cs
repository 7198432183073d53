/*
 * Renders the sign-in page as plain HTML forms built directly on the render tree. The gateway
 * decides whether any form appears, and query-string values decide which one. Without browser
 * sign-in support only a notice and a Back link render. Otherwise an optional error line comes
 * first, followed by the email form, which posts to /auth/send-code, or, when Sent is exactly "1",
 * the code form, which posts to /auth/verify. A non-blank Return value travels as a hidden field
 * in both forms.
 */
using Elvitia.Srv.Admin.Components.Layout;
using Elvitia.Srv.Admin.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// Email + one-time code sign-in. The forms post to the gateway's /auth/send-code
/// and /auth/verify endpoints, so the browser stays on the same origin. Outside
/// the authenticated area, so it uses <see cref="SignInLayout"/>. Only offered
/// when the gateway supports browser sign-in.
/// </summary>
[Route("/signin")]
[Layout(typeof(SignInLayout))]
public class SignIn : ComponentBase
{
    /// <summary>
    /// Bound from the page's query string: Sent picks the step, Email fills or echoes the address,
    /// Error is shown above the form and Return is passed through to the endpoint.
    /// </summary>
    [SupplyParameterFromQuery] public string? Sent { get; set; }
    [SupplyParameterFromQuery] public string? Email { get; set; }
    [SupplyParameterFromQuery] public string? Error { get; set; }
    [SupplyParameterFromQuery] public string? Return { get; set; }
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Sign in — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "srv-signin-card");
        builder.AddMarkupContent(6,
            "<a class=\"srv-signin-brand\" href title=\"Srv\"><img src=\"_content/Elvitia.Srv.Admin.Components/img/elvitia-logo-color-white.svg\" alt=\"Elvitia\">\n        <span>SRV</span></a>\n\n    ");
        builder.AddMarkupContent(7, "<h1>Sign in</h1>");

        // When the gateway lacks browser sign-in, neither form nor the error line renders,
        // whatever the query holds.
        if (!Gateway.SupportsBrowserSignIn)
        {
            builder.AddMarkupContent(8, "<p class=\"srv-sub\">This desktop client uses the connect screen, not this page.</p>\n        ");
            builder.AddMarkupContent(9, "<div class=\"srv-actions\"><a class=\"srv-btn\" href>Back</a></div>");
        }
        else
        {
            // AddContent HTML-encodes its value, so an error taken from the query shows as text,
            // never as markup.
            if (!string.IsNullOrWhiteSpace(Error))
            {
                builder.OpenElement(10, "p");
                builder.AddAttribute(11, "class", "srv-signin-error");
                builder.AddContent(12, Error);
                builder.CloseElement();
            }

            // The ordinal exact match means only "1" selects the code step; "true", "01" or a
            // missing value all fall back to the email form.
            if (string.Equals(Sent, "1", StringComparison.Ordinal))
                RenderCodeForm(builder);
            else
                RenderEmailForm(builder);
        }

        builder.CloseElement();
    }

    private void RenderCodeForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "srv-sub");
        builder.AddContent(15, "We sent a code to ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "mono");
        // With no Email in the query, the sentence shows no address.
        builder.AddContent(18, Email);
        builder.CloseElement();
        builder.AddContent(19, ". Enter it here.");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");

        builder.OpenElement(21, "form");
        builder.AddAttribute(22, "method", "post");
        builder.AddAttribute(23, "action", "/auth/verify");
        // The code form has no email input, so the address reaches /auth/verify only through this
        // hidden field, which takes sequence numbers 24 to 27.
        AddHiddenField(builder, 24, "email", Email);
        if (!string.IsNullOrWhiteSpace(Return))
            AddHiddenField(builder, 28, "return", Return);
        builder.AddMarkupContent(32,
            "<div class=\"srv-field\"><label for=\"code\">Verification code</label>\n                    <input id=\"code\" name=\"code\" inputmode=\"numeric\" autocomplete=\"one-time-code\" autofocus required></div>\n                ");
        builder.AddMarkupContent(33,
            "<div class=\"srv-actions\"><button class=\"srv-btn primary\" type=\"submit\">Continue</button></div>\n                ");
        // The link carries no query string, so following it drops Sent and renders the email form
        // again.
        builder.AddMarkupContent(34,
            "<p class=\"srv-sub\" style=\"margin-top:1rem\"><a href=\"signin\">Use a different email</a></p>");
        builder.CloseElement();
    }

    private void RenderEmailForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(35,
            "<p class=\"srv-sub\">Enter your Fenvinor email. We send a one-time code — no password.</p>\n            ");

        builder.OpenElement(36, "form");
        builder.AddAttribute(37, "method", "post");
        builder.AddAttribute(38, "action", "/auth/send-code");
        // This call takes 39 to 42, which leaves the field wrapper to start at 43.
        if (!string.IsNullOrWhiteSpace(Return))
            AddHiddenField(builder, 39, "return", Return);

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "srv-field");
        builder.AddMarkupContent(45, "<label for=\"email\">Email</label>\n                    ");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "id", "email");
        builder.AddAttribute(48, "name", "email");
        builder.AddAttribute(49, "type", "email");
        builder.AddAttribute(50, "autocomplete", "username email");
        builder.AddAttribute(51, "autofocus");
        builder.AddAttribute(52, "required");
        // A null value leaves the attribute out, so the box is empty unless the query carries
        // Email.
        builder.AddAttribute(53, "value", Email);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n                ");
        builder.AddMarkupContent(55,
            "<div class=\"srv-actions\"><button class=\"srv-btn primary\" type=\"submit\">Send code</button></div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Uses four consecutive sequence numbers, from sequence to sequence+3, so each caller must
    /// leave that gap before its next number.
    /// </summary>
    private static void AddHiddenField(RenderTreeBuilder builder, int sequence, string name, string? value)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "type", "hidden");
        builder.AddAttribute(sequence + 2, "name", name);
        builder.AddAttribute(sequence + 3, "value", value);
        builder.CloseElement();
    }
}
