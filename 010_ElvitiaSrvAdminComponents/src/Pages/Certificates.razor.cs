/*
 * Lists certificates from the admin gateway, soonest expiry first, and lets the user issue an
 * internal certificate for comma-separated DNS names and revoke unrevoked internal ones.
 * ReloadAsync is the one loader: it runs at initialization and again after each successful issue
 * or revoke. It writes _certificates or _error and clears _loading. Revocation takes two steps and
 * shares state between render and handlers. The Revoke button stores the row's Id in _confirming,
 * which turns that row into a reason picker plus Confirm and Cancel buttons. RevokeAsync sends the
 * chosen _reason, and Cancel resets both fields. _busy disables every action button while a
 * gateway call is in flight.
 */
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

[Route("/certificates")]
public class Certificates : ComponentBase
{
    /// <summary>
    /// Cleared by the first ReloadAsync and never set again, so later reloads keep the existing
    /// table on screen instead of showing a loading state.
    /// </summary>
    private bool _loading = true;
    private IReadOnlyList<CertificateDescriptor> _certificates = [];
    /// <summary>
    /// Bound to the DNS names input. It is updated on the input's change event, not on each
    /// keystroke.
    /// </summary>
    private string _issueNames = "";
    /// <summary>
    /// Set only around gateway calls in IssueAsync and RevokeAsync. It drives the disabled
    /// attribute of the issue, revoke, confirm, cancel and reason controls.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Id of the single row whose revoke confirmation is open, or null. Opening another row
    /// replaces it, so at most one row shows the picker.
    /// </summary>
    private string? _confirming;
    /// <summary>
    /// Reason sent on confirm. Cancel and a successful revoke both reset it to Unspecified, so each
    /// new confirmation starts from "No reason given".
    /// </summary>
    private RevocationReason _reason = RevocationReason.Unspecified;

    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    protected override Task OnInitializedAsync() => ReloadAsync();

    /// <summary>
    /// Splits on commas, drops empty pieces and trims each one. For example, "app.internal, ,
    /// *.app.internal" yields two names, while "" or " , " yields none and sets an error without
    /// calling the gateway or touching _busy.
    /// </summary>
    private async Task IssueAsync()
    {
        var names = _issueNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length == 0) { _error = "At least one DNS name is required."; return; }
        _busy = true; _error = null;
        try
        {
            await Gateway.IssueCertificateAsync(names);
            // The input is cleared only after the gateway call succeeds, so a failed issue keeps
            // the typed names for another attempt.
            _issueNames = "";
            // ReloadAsync catches its own failures into _error, so a failed refresh after a
            // successful issue shows an error but does not undo the issue.
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task ReloadAsync()
    {
        // This catch also covers InvalidOperationException and UnauthorizedAccessException, unlike
        // Audit's loader. It does not clear _error, so callers that want a fresh error state clear
        // it before calling.
        try { _certificates = await Gateway.ListCertificatesAsync(); }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or InvalidOperationException or UnauthorizedAccessException)
        { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task RevokeAsync(string id)
    {
        _busy = true; _error = null;
        // Cancel runs only after the revoke call returns. If the call throws, the confirmation row
        // and the selected reason stay open for a retry. Cancel also runs before the reload, so
        // the refreshed table renders without the picker.
        try { await Gateway.RevokeCertificateAsync(id, _reason); Cancel(); await ReloadAsync(); }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or InvalidOperationException or UnauthorizedAccessException)
        { _error = ex.Message; }
        finally { _busy = false; }
    }

    private void Cancel() { _confirming = null; _reason = RevocationReason.Unspecified; }

    /// <summary>
    /// Truncates to the first 16 characters plus an ellipsis. A 40-character thumbprint shows as 16
    /// characters and "…", while one of 16 or fewer characters is shown whole.
    /// </summary>
    private static string Short(string thumbprint) =>
        thumbprint.Length > 16 ? thumbprint[..16] + "…" : thumbprint;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Certificates — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Certificates</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"srv-sub\">What the lead presents. Renewal is automatic at 30 days remaining.</p>\n\n");
        builder.AddMarkupContent(6, "<h2>Issue internal</h2>\n");
        builder.AddMarkupContent(7, "<p class=\"srv-sub\">For private or intranet names. Public sites use ACME or Cloudflare Origin CA.</p>\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "srv-field");
        builder.AddMarkupContent(10, "<label for=\"issue-names\">DNS names</label>\n    ");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "issue-names");
        builder.AddAttribute(13, "type", "text");
        builder.AddAttribute(14, "placeholder", "app.internal, *.app.internal");
        // The value attribute and the change binder together form a two-way binding to
        // _issueNames. SetUpdatesAttributeName tells the renderer which attribute the event
        // updates, so the diff does not overwrite what the user typed.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_issueNames));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => _issueNames = value!, _issueNames));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "srv-actions");
        builder.AddAttribute(20, "style", "margin-bottom:1.5rem");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "srv-btn primary");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "disabled", _busy);
        // Issue stays clickable while no call is running. An empty entry is rejected inside
        // IssueAsync rather than by disabling the button.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueAsync));
        builder.AddContent(26, "Issue");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n\n");

        builder.OpenComponent<PageState>(28);
        builder.AddComponentParameter(29, "Loading", _loading);
        builder.AddComponentParameter(30, "Error", _error);
        builder.AddComponentParameter(31, "Empty", _certificates.Count == 0);
        builder.AddComponentParameter(32, "EmptyMessage", "No certificates yet. One is issued when a site with a TLS binding is created.");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(34, "table");
            content.AddAttribute(35, "class", "srv-table");
            content.AddMarkupContent(36, "<thead><tr><th>Names</th><th>Source</th><th>Expires</th><th>Remaining</th>\n                <th>Thumbprint</th><th></th></tr></thead>\n        ");
            content.OpenElement(37, "tbody");
            // Sorting ascending by NotAfterUtc puts certificates closest to expiry at the top.
            // Revoked certificates sort by their expiry like the rest.
            foreach (var certificate in _certificates.OrderBy(c => c.NotAfterUtc))
            {
                content.OpenElement(38, "tr");

                content.OpenElement(39, "td");
                content.AddAttribute(40, "class", "mono");
                content.AddContent(41, string.Join(", ", certificate.SubjectNames));
                content.CloseElement();
                content.AddMarkupContent(42, "\n                    ");

                content.OpenElement(43, "td");
                content.AddContent(44, certificate.Source);
                content.CloseElement();
                content.AddMarkupContent(45, "\n                    ");

                content.OpenElement(46, "td");
                content.AddContent(47, Format.Stamp(certificate.NotAfterUtc));
                content.CloseElement();
                content.AddMarkupContent(48, "\n                    ");

                content.OpenElement(49, "td");
                // A revoked certificate shows a "revoked" badge, with the revocation time in its
                // tooltip, instead of a countdown. The expiry date column is still filled.
                if (certificate.RevokedUtc is { } revoked)
                {
                    content.OpenElement(50, "span");
                    content.AddAttribute(51, "class", "srv-badge bad");
                    content.AddAttribute(52, "title", "Revoked " + Format.Stamp(revoked));
                    content.AddContent(53, "revoked");
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(54, "span");
                    // Format.ExpiryBadge supplies the badge class suffix from the expiry time, and
                    // Format.Remaining supplies the text.
                    content.AddAttribute(55, "class", "srv-badge " + Format.ExpiryBadge(certificate.NotAfterUtc));
                    content.AddContent(56, Format.Remaining(certificate.NotAfterUtc));
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(57, "\n                    ");

                content.OpenElement(58, "td");
                content.AddAttribute(59, "class", "mono");
                content.AddContent(60, Short(certificate.Thumbprint));
                content.CloseElement();
                content.AddMarkupContent(61, "\n                    ");

                content.OpenElement(62, "td");
                // Only internal certificates that are not yet revoked get revoke controls. Every
                // other row renders an empty action cell.
                if (certificate.Source == TlsMode.Internal && certificate.RevokedUtc is null)
                {
                    // The comparison uses the row's Id, so opening the confirmation on one row
                    // leaves every other row showing its plain Revoke button.
                    if (_confirming == certificate.Id)
                    {
                        content.OpenElement(63, "select");
                        content.AddAttribute(64, "class", "srv-input");
                        content.AddAttribute(65, "disabled", _busy);
                        content.AddAttribute(66, "value", BindConverter.FormatValue(_reason));
                        // A typed binder converts the selected option's value back to
                        // RevocationReason and stores it in _reason, which RevokeAsync later
                        // sends.
                        content.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder<RevocationReason>(this, value => _reason = value, _reason));
                        content.SetUpdatesAttributeName("value");
                        content.OpenElement(68, "option");
                        content.AddAttribute(69, "value", RevocationReason.Unspecified);
                        content.AddContent(70, "No reason given");
                        content.CloseElement();
                        content.AddMarkupContent(71, "\n                                    ");
                        content.OpenElement(72, "option");
                        content.AddAttribute(73, "value", RevocationReason.KeyCompromise);
                        content.AddContent(74, "Key compromised");
                        content.CloseElement();
                        content.AddMarkupContent(75, "\n                                    ");
                        content.OpenElement(76, "option");
                        content.AddAttribute(77, "value", RevocationReason.Superseded);
                        content.AddContent(78, "Superseded");
                        content.CloseElement();
                        content.AddMarkupContent(79, "\n                                    ");
                        content.OpenElement(80, "option");
                        content.AddAttribute(81, "value", RevocationReason.CessationOfOperation);
                        content.AddContent(82, "No longer served");
                        content.CloseElement();
                        content.AddMarkupContent(83, "\n                                    ");
                        content.OpenElement(84, "option");
                        content.AddAttribute(85, "value", RevocationReason.PrivilegeWithdrawn);
                        content.AddContent(86, "Privilege withdrawn");
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(87, "\n                                ");

                        content.OpenElement(88, "button");
                        content.AddAttribute(89, "class", "srv-btn danger");
                        content.AddAttribute(90, "disabled", _busy);
                        // The lambda captures this iteration's certificate, because foreach gives
                        // each iteration its own variable, so each row's button revokes its own
                        // Id.
                        content.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(certificate.Id)));
                        content.AddContent(92, "Confirm revoke");
                        content.CloseElement();
                        content.AddMarkupContent(93, "\n                                ");

                        content.OpenElement(94, "button");
                        content.AddAttribute(95, "class", "srv-btn");
                        content.AddAttribute(96, "disabled", _busy);
                        // Cancel only resets local state: it closes the picker and restores the
                        // Unspecified reason without calling the gateway.
                        content.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                        content.AddContent(98, "Cancel");
                        content.CloseElement();
                    }
                    else
                    {
                        content.OpenElement(99, "button");
                        content.AddAttribute(100, "class", "srv-btn danger");
                        content.AddAttribute(101, "disabled", _busy);
                        // This only opens the confirmation. Nothing is sent to the gateway until
                        // Confirm revoke is clicked.
                        content.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirming = certificate.Id; }));
                        content.AddContent(103, "Revoke");
                        content.CloseElement();
                    }
                }
                content.CloseElement();

                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();

            // The notice follows the table whenever any confirmation is open, regardless of which
            // row is open.
            if (_confirming != null)
            {
                content.AddMarkupContent(104, "<div class=\"srv-notice\" style=\"margin-top:1rem\">\n            Revoking withdraws this certificate immediately and republishes the CRL. Clients\n            that already fetched a CRL keep accepting it until their copy expires, so it is\n            not instant everywhere. A site still bound to these names needs a new certificate.\n        </div>");
            }
        }));
        builder.CloseComponent();
    }
}
