/*
 * Renders the form for creating a mailbox. OnInitialized sets _canHost only when an HttpContext
 * exists and MailConsole.CanHost accepts it. It then loads the domain choices: admins call
 * MailDomains.List with null and other users with their account id, falling back to
 * Options.MailDomain when the list comes back empty. It also serializes the known people into a
 * JSON array of email and label pairs. BuildRenderTree shows a sign-in card when _canHost is
 * false. Otherwise it renders an AdminLayout with a form that posts to /admin/mailboxes, followed
 * by an inline script assembled from MemberScriptHead, that JSON and MemberScriptTail. The script
 * runs the member picker for shared mailboxes and writes each chosen member as a hidden input
 * named "members", so the post repeats that field once per member.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Elvitia.Mail.Host.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

[Route("/admin/mailboxes/new")]
public class NewMailbox : ComponentBase
{
    [Inject] private ServeOptions Options { get; set; } = null!;
    [Inject] private Elvitia.Mail.Store.MailboxStore Store { get; set; } = null!;
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    /// <summary>
    /// Bound to the lower-case "error" query key and shown above the form only when it is not
    /// blank.
    /// </summary>
    [SupplyParameterFromQuery(Name = "error")] public string? Error { get; set; }

    /// <summary>
    /// Starts false, so a missing context or a failed CanHost check leaves the page on the sign-in
    /// card.
    /// </summary>
    private bool _canHost;
    private List<string> Domains { get; set; } = new();
    /// <summary>
    /// Defaults to an empty JSON array so the script always receives a valid people list.
    /// </summary>
    private string PeopleJson { get; set; } = "[]";

    /// <summary>
    /// Ends with "var people = ", so the serialized JSON written right after it becomes that
    /// JavaScript variable's value.
    /// </summary>
    private const string MemberScriptHead = "\n            (function () {\n                var people = ";

    /// <summary>
    /// The script stops if kind, shared-fields or member-search is missing. It shows the member
    /// fields only while kind is 'shared'. Each change rebuilds both the visible list and the
    /// hidden inputs from the chosen array. Members are compared case-insensitively, so a repeat is
    /// ignored. Suggestions are people whose email or label contains the query, excluding anyone
    /// already chosen, capped at eight. Suggestions fire on mousedown with preventDefault so the
    /// search box's blur does not hide them first. Blur hides them after 120 ms. Enter adds the
    /// single match when there is exactly one, and otherwise may add the typed text as is.
    /// </summary>
    private const string MemberScriptTail = ";\n                var k = document.getElementById('kind');\n                var s = document.getElementById('shared-fields');\n                var search = document.getElementById('member-search');\n                var suggest = document.getElementById('member-suggest');\n                var list = document.getElementById('member-list');\n                var empty = document.getElementById('member-empty');\n                var hidden = document.getElementById('member-hidden');\n                var chosen = [];\n                if (!k || !s || !search) return;\n                function syncKind() { s.hidden = k.value !== 'shared'; }\n                function render() {\n                    list.innerHTML = '';\n                    hidden.innerHTML = '';\n                    empty.hidden = chosen.length > 0;\n                    chosen.forEach(function (email, i) {\n                        var li = document.createElement('li');\n                        var span = document.createElement('span');\n                        span.className = 'mono';\n                        span.textContent = email;\n                        var rm = document.createElement('button');\n                        rm.type = 'button';\n                        rm.className = 'remove';\n                        rm.setAttribute('aria-label', 'Remove ' + email);\n                        rm.textContent = '×';\n                        rm.addEventListener('click', function () {\n                            chosen.splice(i, 1);\n                            render();\n                        });\n                        li.appendChild(span);\n                        li.appendChild(rm);\n                        list.appendChild(li);\n                        var input = document.createElement('input');\n                        input.type = 'hidden';\n                        input.name = 'members';\n                        input.value = email;\n                        hidden.appendChild(input);\n                    });\n                }\n                function already(email) {\n                    return chosen.some(function (c) { return c.toLowerCase() === email.toLowerCase(); });\n                }\n                function add(email) {\n                    email = (email || '').trim();\n                    if (!email || already(email)) return;\n                    chosen.push(email);\n                    search.value = '';\n                    suggest.hidden = true;\n                    render();\n                }\n                function matches(q) {\n                    q = (q || '').trim().toLowerCase();\n                    return people.filter(function (p) {\n                        return !already(p.email) && (!q || p.email.toLowerCase().indexOf(q) >= 0 || p.label.toLowerCase().indexOf(q) >= 0);\n                    }).slice(0, 8);\n                }\n                function showSuggest() {\n                    var hits = matches(search.value);\n                    suggest.innerHTML = '';\n                    if (hits.length === 0) { suggest.hidden = true; return; }\n                    hits.forEach(function (p) {\n                        var b = document.createElement('button');\n                        b.type = 'button';\n                        b.textContent = p.label;\n                        b.addEventListener('mousedown', function (e) { e.preventDefault(); add(p.email); });\n                        suggest.appendChild(b);\n                    });\n                    suggest.hidden = false;\n                }\n                k.addEventListener('change', syncKind);\n                search.addEventListener('input', showSuggest);\n                search.addEventListener('focus', showSuggest);\n                search.addEventListener('blur', function () { setTimeout(function () { suggest.hidden = true; }, 120); });\n                search.addEventListener('keydown', function (e) {\n                    if (e.key === 'Enter') {\n                        e.preventDefault();\n                        var hits = matches(search.value);\n                        if (hits.length === 1) add(hits[0].email);\n                        else if (search.value.indexOf('\\x40') >= 0) add(search.value);\n                    }\n                });\n                syncKind();\n                render();\n            })();\n        ";

    protected override void OnInitialized()
    {
        var ctx = Http.HttpContext;
        // Returning here keeps Domains empty and PeopleJson at "[]", and BuildRenderTree renders
        // no form in that state.
        if (ctx is null || !MailConsole.CanHost(ctx)) return;
        _canHost = true;
        var rows = MailConsole.IsAdmin(ctx)
            ? Elvitia.Mail.Store.MailDomains.List(Store.Database, null)
            : Elvitia.Mail.Store.MailDomains.List(Store.Database, MailConsole.AccountId(ctx));
        Domains = rows.Select(d => d.Domain).ToList();
        // The fallback keeps the domain select from ever being empty.
        if (Domains.Count == 0) Domains.Add(Options.MailDomain);
        // The anonymous type uses lower-case property names because the script reads p.email and
        // p.label.
        PeopleJson = JsonSerializer.Serialize(
            AdminMailbox.ListPeople(Store, ctx).Select(p => new { email = p.Email, label = p.Label }));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "New mailbox — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        // Users who may not host get only a link back to /admin, and no form is rendered.
        if (!_canHost)
        {
            builder.OpenComponent<AuthCard>(4);
            builder.AddComponentParameter(5, "Title", "Sign in");
            builder.AddComponentParameter(6, "Lead", "Account owners and Fenvinor admins sign in with a one-time code.");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(8, "<p class=\"alt\"><a href=\"/admin\">Sign in</a></p>");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<AdminLayout>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(11, "<h1>New mailbox</h1>");

            if (!string.IsNullOrWhiteSpace(Error))
            {
                body.OpenElement(12, "p");
                body.AddAttribute(13, "class", "err");
                body.AddContent(14, Error);
                body.CloseElement();
            }

            body.OpenElement(15, "form");
            body.AddAttribute(16, "method", "post");
            body.AddAttribute(17, "action", "/admin/mailboxes");
            body.AddAttribute(18, "id", "new-mailbox");

            body.OpenElement(19, "div");
            body.AddAttribute(20, "class", "srv-field");
            body.AddMarkupContent(21, "<label for=\"kind\">Kind</label>\n                ");
            body.OpenElement(22, "select");
            body.AddAttribute(23, "id", "kind");
            body.AddAttribute(24, "name", "kind");
            body.OpenElement(25, "option");
            body.AddAttribute(26, "value", "personal");
            body.AddContent(27, "Personal");
            body.CloseElement();
            body.AddMarkupContent(28, "\n                    ");
            body.OpenElement(29, "option");
            body.AddAttribute(30, "value", "bot");
            body.AddContent(31, "Bot");
            body.CloseElement();
            body.AddMarkupContent(32, "\n                    ");
            body.OpenElement(33, "option");
            body.AddAttribute(34, "value", "shared");
            body.AddContent(35, "Shared");
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(36, "\n            ");

            body.OpenElement(37, "div");
            body.AddAttribute(38, "class", "srv-field");
            // The required attribute makes the browser refuse to submit the form without a local
            // part.
            body.AddMarkupContent(39, "<label for=\"localPart\">Mailbox name</label>\n                <input id=\"localPart\" name=\"localPart\" required placeholder=\"ada\" autocomplete=\"off\">\n                ");
            body.OpenElement(40, "p");
            body.AddAttribute(41, "class", "srv-hint");
            body.AddContent(42, "The address will be this name, then ");
            body.AddContent(43, "@");
            body.AddContent(44, ", then the domain below.");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(45, "\n            ");

            body.OpenElement(46, "div");
            body.AddAttribute(47, "class", "srv-field");
            body.AddMarkupContent(48, "<label for=\"domain\">Domain</label>\n                ");
            body.OpenElement(49, "select");
            body.AddAttribute(50, "id", "domain");
            body.AddAttribute(51, "name", "domain");
            // Each domain becomes one option. Reusing sequence numbers 52 to 54 on every loop pass
            // is how Blazor expects repeated content to be numbered.
            foreach (var domain in Domains)
            {
                body.OpenElement(52, "option");
                body.AddAttribute(53, "value", domain);
                body.AddContent(54, domain);
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(55, "\n            ");

            body.AddMarkupContent(56, "<div class=\"srv-field\"><label for=\"displayName\">Display name</label>\n                <input id=\"displayName\" name=\"displayName\" placeholder=\"Optional\"></div>\n            ");
            // The member block starts hidden and is shown only by the script's kind check. Its
            // empty div receives the hidden "members" inputs.
            body.AddMarkupContent(57, "<div class=\"srv-field\" id=\"shared-fields\" hidden><label for=\"member-search\">Members</label>\n                <div class=\"member-search\"><input id=\"member-search\" type=\"search\" autocomplete=\"off\" placeholder=\"Search or type an email to add\">\n                    <div id=\"member-suggest\" class=\"member-suggest\" hidden></div></div>\n                <p class=\"srv-hint\">Pick someone known, or enter an email and press Enter.</p>\n                <ul id=\"member-list\" class=\"member-list\"></ul>\n                <p id=\"member-empty\" class=\"member-empty\">No members yet.</p>\n                <div id=\"member-hidden\"></div></div>\n            ");
            body.AddMarkupContent(58, "<div class=\"srv-actions\"><button class=\"srv-btn primary\" type=\"submit\">Create</button></div>");
            body.CloseElement();
            body.AddMarkupContent(59, "\n        ");

            // The script sits after the form so that every element it looks up already exists when
            // it runs.
            body.OpenElement(60, "script");
            body.AddMarkupContent(61, MemberScriptHead);
            // Wrapping PeopleJson in MarkupString writes it without HTML encoding. Encoded quotes
            // would not parse as JavaScript inside the script element.
            body.AddContent(62, new MarkupString(PeopleJson));
            body.AddMarkupContent(63, MemberScriptTail);
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
