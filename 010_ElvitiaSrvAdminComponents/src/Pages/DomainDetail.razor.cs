/*
 * Shows one managed domain, found by the route's Id, with its DNS records. An operator can point
 * names at an IP, add or delete records, and detach the domain, all through the injected admin
 * gateway. The render methods only read fields, while the async handlers write them, call the
 * gateway and then call LoadAsync so the page shows fresh server state. LoadAsync fetches the
 * domain list and then that domain's records. It keeps domain failures in _error and record
 * failures in _dnsError, so a DNS failure still leaves the header and forms in place. Each action
 * sets _busy around its gateway call, which disables the buttons bound to it.
 */
using System.Net.Http;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// A domain: DNS records, point it at the lead, add records, forget.
/// </summary>
[Route("/domains/{Id}")]
public class DomainDetail : ComponentBase
{
    /// <summary>
    /// Options for the type select, in this order. AddRecordAsync parses the chosen string with
    /// Enum.TryParse into DnsRecordType, which is case-sensitive here, so each entry must match a
    /// member name exactly. An entry that does not match makes Add record return without doing
    /// anything.
    /// </summary>
    private static readonly string[] RecordTypes = { "A", "AAAA", "CNAME", "TXT", "MX", "NS", "CAA" };

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    /// <summary>
    /// LoadAsync accepts either a domain's Id, matched exactly, or its Name, matched ignoring case,
    /// so /domains/Example.COM finds a domain named example.com.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";

    /// <summary>
    /// Starts true so the first render, which happens before OnParametersSetAsync completes, hands
    /// PageState a loading state.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while an action's gateway call runs; every button whose disabled attribute reads it is
    /// disabled for that time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Four separate messages: _error goes to PageState, _notice and _actionError appear under the
    /// header, and _dnsError appears only above the records table.
    /// </summary>
    private string? _error;
    private string? _actionError;
    private string? _dnsError;
    private string? _notice;

    private ManagedDomain? _domain;
    private IReadOnlyList<DnsRecord> _records = Array.Empty<DnsRecord>();

    /// <summary>
    /// Point form inputs; _pointNames defaults to the apex and www, and PointAsync splits it on
    /// commas.
    /// </summary>
    private string _pointIp = "";
    private string _pointNames = "@, www";
    private bool _pointProxied;

    /// <summary>
    /// Add form inputs. _newPriority is sent only for MX records, and a successful add clears only
    /// _newValue.
    /// </summary>
    private string _newName = "";
    private string _newType = "A";
    private string _newValue = "";
    private int _newPriority = 10;
    private bool _newProxied;

    /// <summary>
    /// Two-step detach: the first Forget click only sets this, which swaps in the confirm and
    /// Cancel buttons.
    /// </summary>
    private bool _confirmForget;

    /// <summary>
    /// The page title reads the loaded domain's name, or Domain until there is one. The loading
    /// flag, the page error and RenderDomain as child content are all passed to PageState.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _domain?.Name ?? "Domain");
            title.AddMarkupContent(3, " — Srv");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<PageState>(5);
        builder.AddComponentParameter(6, "Loading", _loading);
        builder.AddComponentParameter(7, "Error", _error);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderDomain);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders nothing until LoadAsync has found a domain, then the four sections follow in page
    /// order. Each section keeps its own range of sequence numbers (10s, 100s, 200s, 300s) so the
    /// renderer's diff can tell their frames apart.
    /// </summary>
    private void RenderDomain(RenderTreeBuilder b)
    {
        if (_domain is null)
        {
            return;
        }
        RenderHeader(b, _domain);
        RenderPointForm(b);
        RenderRecords(b);
        RenderAddForm(b);
    }

    private void RenderHeader(RenderTreeBuilder b, ManagedDomain domain)
    {
        b.OpenElement(10, "h1");
        b.AddAttribute(11, "class", "mono");
        b.AddContent(12, domain.Name);
        b.CloseElement();

        b.OpenElement(13, "p");
        b.AddAttribute(14, "class", "srv-sub");
        b.OpenElement(15, "span");
        // Badge maps the status to a modifier class; an unmapped status leaves just srv-badge with
        // a trailing space.
        b.AddAttribute(16, "class", "srv-badge " + Badge(domain.Status));
        b.AddContent(17, domain.Status);
        b.CloseElement();
        b.AddMarkupContent(18, "\n            · DNS ");
        // A missing provider name shows as a dash.
        b.AddContent(19, domain.DnsProvider ?? "—");
        b.AddMarkupContent(20, "\n            · registrar ");
        b.AddContent(21, domain.RegistrarProvider ?? "—");
        b.CloseElement();

        // The notice and the action error are independent, and both can show at once. For example,
        // a successful point sets the notice, and a later failed delete sets the error without
        // clearing that notice.
        if (_notice != null)
        {
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "srv-notice");
            b.AddContent(24, _notice);
            b.CloseElement();
        }
        if (_actionError != null)
        {
            b.OpenElement(25, "div");
            b.AddAttribute(26, "class", "srv-error");
            b.AddContent(27, _actionError);
            b.CloseElement();
        }

        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "srv-actions");
        b.AddAttribute(30, "style", "margin-bottom:1.5rem");
        b.AddMarkupContent(31, "<a class=\"srv-btn\" href=\"domains\">Back</a>");
        // First stage: the click only flips _confirmForget and makes no gateway call.
        if (!_confirmForget)
        {
            b.OpenElement(32, "button");
            b.AddAttribute(33, "class", "srv-btn danger");
            b.AddAttribute(34, "type", "button");
            b.AddAttribute(35, "disabled", _busy);
            b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmForget = true; }));
            b.AddContent(37, "Forget");
            b.CloseElement();
        }
        else
        {
            // Confirm stage: Yes runs ForgetAsync and Cancel returns to the first stage. If
            // ForgetAsync fails, _confirmForget stays true, so this stage remains on screen with
            // the error above it.
            b.OpenElement(38, "span");
            b.AddMarkupContent(39, "Forget “");
            b.AddContent(40, domain.Name);
            b.AddMarkupContent(41, "”? Does not cancel the registration.");
            b.CloseElement();
            b.AddMarkupContent(42, "\n                ");
            b.OpenElement(43, "button");
            b.AddAttribute(44, "class", "srv-btn danger");
            b.AddAttribute(45, "type", "button");
            b.AddAttribute(46, "disabled", _busy);
            b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForgetAsync));
            b.AddContent(48, "Yes, forget");
            b.CloseElement();
            b.AddMarkupContent(49, "\n                ");
            b.OpenElement(50, "button");
            b.AddAttribute(51, "class", "srv-btn");
            b.AddAttribute(52, "type", "button");
            b.AddAttribute(53, "disabled", _busy);
            b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmForget = false; }));
            b.AddContent(55, "Cancel");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderPointForm(RenderTreeBuilder b)
    {
        b.AddMarkupContent(100, "<h2>Point at the lead</h2>\n        ");
        b.AddMarkupContent(101, "<p class=\"srv-sub\">Creates A records for the names you list. Leave proxied off for mail.</p>\n        ");

        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "srv-field");
        b.AddMarkupContent(104, "<label for=\"point-ip\">Public IP</label>\n            ");
        b.OpenElement(105, "input");
        b.AddAttribute(106, "id", "point-ip");
        b.AddAttribute(107, "type", "text");
        b.AddAttribute(108, "placeholder", "203.0.113.10");
        // Bound on change, so _pointIp updates when the browser raises change (typically on
        // leaving the field), not on each keystroke. SetUpdatesAttributeName tells the renderer
        // the browser already changed value itself.
        b.AddAttribute(109, "value", BindConverter.FormatValue(_pointIp));
        b.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _pointIp = value, _pointIp));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(111, "\n        ");

        b.OpenElement(112, "div");
        b.AddAttribute(113, "class", "srv-field");
        b.AddMarkupContent(114, "<label for=\"point-names\">Record names</label>\n            ");
        b.OpenElement(115, "input");
        b.AddAttribute(116, "id", "point-names");
        b.AddAttribute(117, "type", "text");
        b.AddAttribute(118, "placeholder", "@, www");
        b.AddAttribute(119, "value", BindConverter.FormatValue(_pointNames));
        b.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _pointNames = value, _pointNames));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(121, "\n            ");
        b.AddMarkupContent(122, "<div class=\"hint\">Comma separated. <span class=\"mono\">@</span> is the apex.</div>");
        b.CloseElement();
        b.AddMarkupContent(123, "\n        ");

        b.OpenElement(124, "div");
        b.AddAttribute(125, "class", "srv-field");
        b.OpenElement(126, "label");
        b.OpenElement(127, "input");
        b.AddAttribute(128, "type", "checkbox");
        b.AddAttribute(129, "style", "width:auto;margin-right:0.4rem");
        // A checkbox binds through checked rather than value; the binder turns the change event
        // into a bool.
        b.AddAttribute(130, "checked", BindConverter.FormatValue(_pointProxied));
        b.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _pointProxied = value, _pointProxied));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(132, "\n                Cloudflare proxied (orange cloud)\n            ");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(133, "\n        ");

        b.OpenElement(134, "div");
        b.AddAttribute(135, "class", "srv-actions");
        b.AddAttribute(136, "style", "margin-bottom:1.5rem");
        b.OpenElement(137, "button");
        b.AddAttribute(138, "class", "srv-btn primary");
        b.AddAttribute(139, "type", "button");
        b.AddAttribute(140, "disabled", _busy);
        // PointAsync reads the bound fields as they stand at the moment of the click.
        b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PointAsync));
        b.AddContent(142, "Point at IP");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderRecords(RenderTreeBuilder b)
    {
        // DNS errors are shown here, apart from the page error, so a record listing failure does
        // not hide the domain.
        b.AddMarkupContent(200, "<h2>DNS records</h2>");
        if (_dnsError != null)
        {
            b.OpenElement(201, "div");
            b.AddAttribute(202, "class", "srv-error");
            b.AddContent(203, _dnsError);
            b.CloseElement();
        }

        // The empty message shows only when the list is empty and there is no error. When
        // _dnsError is set, LoadAsync has also emptied the records, so the table renders its
        // header with no rows.
        if (_records.Count == 0 && _dnsError == null)
        {
            b.AddMarkupContent(204, "<div class=\"srv-empty\">No records returned (or DNS is not talking to Cloudflare yet).</div>");
            return;
        }

        b.OpenElement(205, "table");
        b.AddAttribute(206, "class", "srv-table");
        b.AddMarkupContent(207, "<thead><tr><th>Name</th><th>Type</th><th>Value</th><th>TTL</th><th>Proxied</th><th></th></tr></thead>\n                ");
        b.OpenElement(208, "tbody");
        // Each row reuses the same sequence numbers, and the renderer matches rows by position.
        foreach (var record in _records)
        {
            b.OpenElement(209, "tr");

            b.OpenElement(210, "td");
            b.AddAttribute(211, "class", "mono");
            b.AddContent(212, record.Name);
            b.CloseElement();

            b.OpenElement(213, "td");
            b.AddContent(214, record.Type);
            b.CloseElement();

            b.OpenElement(215, "td");
            b.AddAttribute(216, "class", "mono");
            b.AddContent(217, record.Value);
            b.CloseElement();

            b.OpenElement(218, "td");
            b.AddAttribute(219, "class", "num");
            b.AddContent(220, record.TtlSeconds);
            b.CloseElement();

            b.OpenElement(221, "td");
            b.AddContent(222, record.Proxied ? "yes" : "no");
            b.CloseElement();

            b.OpenElement(223, "td");
            // Records without an Id get no Delete button, because DeleteRecordAsync is called with
            // that Id.
            if (!string.IsNullOrEmpty(record.Id))
            {
                b.OpenElement(224, "button");
                b.AddAttribute(225, "class", "srv-btn danger");
                b.AddAttribute(226, "type", "button");
                b.AddAttribute(227, "disabled", _busy);
                // The lambda captures this row's record, so each button deletes its own record.
                b.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRecordAsync(record.Id)));
                b.AddContent(229, "Delete");
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderAddForm(RenderTreeBuilder b)
    {
        b.AddMarkupContent(300, "<h3>Add record</h3>\n        ");

        b.OpenElement(301, "div");
        b.AddAttribute(302, "class", "srv-field");
        b.AddMarkupContent(303, "<label for=\"r-name\">Name</label>\n            ");
        b.OpenElement(304, "input");
        b.AddAttribute(305, "id", "r-name");
        b.AddAttribute(306, "type", "text");
        b.AddAttribute(307, "placeholder", "mail");
        b.AddAttribute(308, "value", BindConverter.FormatValue(_newName));
        b.AddAttribute(309, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newName = value, _newName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(310, "\n        ");

        b.OpenElement(311, "div");
        b.AddAttribute(312, "class", "srv-field");
        b.AddMarkupContent(313, "<label for=\"r-type\">Type</label>\n            ");
        b.OpenElement(314, "select");
        b.AddAttribute(315, "id", "r-type");
        // The select follows _newType. Changing it updates the field and re-renders, which shows
        // or hides the MX priority field below.
        b.AddAttribute(316, "value", BindConverter.FormatValue(_newType));
        b.AddAttribute(317, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newType = value, _newType));
        b.SetUpdatesAttributeName("value");
        foreach (var option in RecordTypes)
        {
            b.OpenElement(318, "option");
            b.AddAttribute(319, "value", option);
            b.AddContent(320, option);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(321, "\n        ");

        b.OpenElement(322, "div");
        b.AddAttribute(323, "class", "srv-field");
        b.AddMarkupContent(324, "<label for=\"r-value\">Value</label>\n            ");
        b.OpenElement(325, "input");
        b.AddAttribute(326, "id", "r-value");
        b.AddAttribute(327, "type", "text");
        b.AddAttribute(328, "placeholder", "203.0.113.10");
        b.AddAttribute(329, "value", BindConverter.FormatValue(_newValue));
        b.AddAttribute(330, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newValue = value, _newValue));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Only for MX. AddRecordAsync also sends a priority only for MX, so a value typed here and
        // then hidden by switching type stays in _newPriority but is not sent.
        if (_newType == "MX")
        {
            b.OpenElement(331, "div");
            b.AddAttribute(332, "class", "srv-field");
            b.AddMarkupContent(333, "<label for=\"r-pri\">MX priority</label>\n                ");
            b.OpenElement(334, "input");
            b.AddAttribute(335, "id", "r-pri");
            b.AddAttribute(336, "type", "number");
            // Formatted and parsed with the invariant culture so the number field round-trips the
            // same way under any UI culture.
            b.AddAttribute(337, "value", BindConverter.FormatValue(_newPriority, CultureInfo.InvariantCulture));
            b.AddAttribute(338, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _newPriority = value, _newPriority, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(339, "div");
        b.AddAttribute(340, "class", "srv-field");
        b.OpenElement(341, "label");
        b.OpenElement(342, "input");
        b.AddAttribute(343, "type", "checkbox");
        b.AddAttribute(344, "style", "width:auto;margin-right:0.4rem");
        b.AddAttribute(345, "checked", BindConverter.FormatValue(_newProxied));
        b.AddAttribute(346, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _newProxied = value, _newProxied));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(347, "\n                Proxied\n            ");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(348, "\n        ");

        b.OpenElement(349, "div");
        b.AddAttribute(350, "class", "srv-actions");
        b.OpenElement(351, "button");
        b.AddAttribute(352, "class", "srv-btn primary");
        b.AddAttribute(353, "type", "button");
        b.AddAttribute(354, "disabled", _busy);
        b.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRecordAsync));
        b.AddContent(356, "Add record");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Runs each time parameters are set, including when the component is reused for a different
    /// Id, so moving from one domain page to another reloads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Sets _loading and clears _error first. The finally clears _loading on every path, including
    /// the early return when no domain matches. Only SrvApiException and HttpRequestException are
    /// caught here; any other exception propagates. _notice and _actionError are left alone, so
    /// messages set by an action survive the reload it triggers.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            var domains = await Gateway.ListDomainsAsync();
            // The gateway returns every domain and the match is made here: Id compared exactly,
            // Name ignoring case, and the first match in list order wins.
            _domain = domains.FirstOrDefault(d =>
                string.Equals(d.Id, Id, StringComparison.Ordinal) ||
                string.Equals(d.Name, Id, StringComparison.OrdinalIgnoreCase));
            if (_domain is null)
            {
                _error = "That domain is not attached here.";
                return;
            }

            // Nested so that a record listing failure becomes _dnsError with an empty list, while
            // the domain already found still renders.
            try
            {
                _records = await Gateway.ListDnsRecordsAsync(_domain.Id);
                _dnsError = null;
            }
            catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
            {
                _records = Array.Empty<DnsRecord>();
                _dnsError = ex.Message;
            }
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            // Reached when listing domains fails; _domain is not reassigned in that case and keeps
            // what an earlier load set.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Clears both messages, sends the request, then sets the notice before reloading. LoadAsync
    /// does not touch _notice, so the notice shows after the reload. The component re-renders at
    /// the first await, so the buttons appear disabled while the call runs.
    /// </summary>
    private async Task PointAsync()
    {
        if (_domain is null)
        {
            return;
        }
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            // Splits on commas, dropping empty entries and trimming each: "@, www" gives @ and
            // www, while " , " gives nothing, and an empty result is sent as null.
            var names = _pointNames
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            await Gateway.PointDomainAtAsync(_domain.Id,
                new PointAtRequest
                {
                    Address = _pointIp.Trim(),
                    Names = names.Length == 0 ? null : names,
                    Proxied = _pointProxied
                });
            // Uses the trimmed address, the same string that was sent.
            _notice = "Records pointed at " + _pointIp.Trim() + ".";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The selected type string is parsed into DnsRecordType first. If parsing fails, the method
    /// returns before setting _busy and shows no message. Unlike PointAsync, it clears only
    /// _actionError, so an earlier notice stays.
    /// </summary>
    private async Task AddRecordAsync()
    {
        if (_domain is null)
        {
            return;
        }
        if (!Enum.TryParse<DnsRecordType>(_newType, out var type))
        {
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            // A blank name becomes @, the TTL is fixed at 300 seconds, and Priority is null for
            // every type except MX.
            await Gateway.UpsertDnsRecordAsync(_domain.Id, new DnsRecord
            {
                Name = string.IsNullOrWhiteSpace(_newName) ? "@" : _newName.Trim(),
                Type = type,
                Value = _newValue.Trim(),
                TtlSeconds = 300,
                Priority = type == DnsRecordType.MX ? _newPriority : null,
                Proxied = _newProxied
            });
            // Only the value is cleared, so adding several records with the same name and type
            // needs just a new value each time.
            _newValue = "";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Called from a row's Delete button with that row's Id. On success the list is reloaded from
    /// the gateway rather than edited locally.
    /// </summary>
    private async Task DeleteRecordAsync(string recordId)
    {
        if (_domain is null)
        {
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.DeleteDnsRecordAsync(_domain.Id, recordId);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// On success it navigates to the relative domains path and leaves _busy set, because this page
    /// is being left. Only a failure resets _busy and shows the error, with the confirm stage still
    /// open.
    /// </summary>
    private async Task ForgetAsync()
    {
        if (_domain is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await Gateway.ForgetDomainAsync(_domain.Id);
            Nav.NavigateTo("domains");
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
            _busy = false;
        }
    }

    /// <summary>
    /// Active maps to ok, Registering to warn, and Misconfigured and Expired to bad. Any other value gives
    /// an empty modifier.
    /// </summary>
    private static string Badge(DomainStatus status) => status switch
    {
        DomainStatus.Active => "ok",
        DomainStatus.Registering => "warn",
        DomainStatus.Misconfigured or DomainStatus.Expired => "bad",
        _ => string.Empty
    };
}
