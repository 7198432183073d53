/*
 * Renders an unlock dialog that collects an admin token and hands it to the injected admin
 * session. A token can be typed into a password field or fetched through the session's local-token
 * lookup. Both buttons start an async action that sets a shared busy flag, clears the last error,
 * asks the session to unlock, and raises Unlocked only when the session reports success. A failure
 * leaves the dialog open with a message in the error paragraph.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zaltaria.Host.Components.Shared;

public class TokenGate : ComponentBase
{
    /// <summary>
    /// Starts empty. The binder updates it on the input's change event, and LoadLocal overwrites it
    /// with the token it fetched.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// A null or empty value hides the error paragraph. Each action clears it first, so a message
    /// shown always comes from the latest attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Disables both buttons while an action is awaiting. It is reset in finally, so an exception
    /// thrown by the session still re-enables them.
    /// </summary>
    private bool _busy;

    [Inject] private Ui.AdminSession Session { get; set; } = default!;

    /// <summary>
    /// Raised only after UnlockAsync returns true, never on a failed attempt.
    /// </summary>
    [Parameter] public EventCallback Unlocked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop token-gate");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "token-gate-title");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "modal");
        builder.AddMarkupContent(7, "<h3 id=\"token-gate-title\">Unlock operator console</h3>\n        ");
        builder.AddMarkupContent(8, "<p class=\"lede\">\n            Paste the admin token from <code>admin.token</code> (starts with <code>adm_</code>).\n            It is stored in <code>sessionStorage</code> only and sent as a Bearer token to <code>/api/v1</code>.\n        </p>\n        ");

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "field");
        builder.AddMarkupContent(11, "\n            Admin token\n            ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "password");
        builder.AddAttribute(14, "placeholder", "adm_…");
        builder.AddAttribute(15, "autocomplete", "off");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_token));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => _token = value, _token));
        // Tells the renderer that the onchange handler updates "value", so the field's value is
        // kept in step with _token on the next diff.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Sequence numbers 18–20 belong to this branch alone. Fixed sequence numbers let the diff
        // add or remove just this paragraph.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "form-error");
            builder.AddContent(20, _error);
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "actions");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn primary");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "disabled", _busy);
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Unlock));
        builder.AddContent(28, "Unlock");
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n            ");

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "disabled", _busy);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLocal));
        builder.AddContent(35, "Load local token");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(36, "\n        ");
        builder.AddMarkupContent(37, "<p class=\"muted tiny\">Loopback only. Logout clears sessionStorage.</p>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task Unlock()
    {
        _busy = true;
        _error = null;
        try
        {
            // On false, the error is set and the method returns without raising Unlocked. The
            // finally block still clears _busy.
            if (!await Session.UnlockAsync(_token))
            {
                _error = "Invalid admin token.";
                return;
            }
            await Unlocked.InvokeAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task LoadLocal()
    {
        _busy = true;
        _error = null;
        try
        {
            var token = await Session.TryLoadLocalTokenAsync();
            // A null or empty result counts as failure, so UnlockAsync is never called with an
            // empty token.
            if (string.IsNullOrEmpty(token))
            {
                _error = "Could not read admin.token from this host (loopback only).";
                return;
            }
            // Assigned before authenticating, so the loaded token stays in the field even if the
            // next check rejects it.
            _token = token;
            if (!await Session.UnlockAsync(token))
            {
                _error = "Local token file did not authenticate.";
                return;
            }
            await Unlocked.InvokeAsync();
        }
        finally
        {
            _busy = false;
        }
    }
}
