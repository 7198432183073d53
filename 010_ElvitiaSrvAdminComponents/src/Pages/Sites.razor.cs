/*
 * Loads the caller's identity, the accounts they may browse and the sites of one selected account,
 * and shows those sites in one tab per workload kind. OnInitializedAsync picks the caller's own
 * account and calls ReloadAsync, which the account dropdown also calls on change. Both write
 * _loading and _error, which go to PageState as Loading and Error, with the tab content passed as
 * its child content. Switching tabs only changes _kind, and Visible and Count filter the sites
 * already loaded, so changing tabs sends no request.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// Sites of an account, grouped by what is deployed into them.
/// </summary>
[Route("/sites")]
public class Sites : ComponentBase
{
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, made before the identity and site requests finish, is in
    /// the loading state.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    /// <summary>
    /// Stays empty unless the caller can browse accounts, and an empty list also hides the account
    /// selector.
    /// </summary>
    private IReadOnlyList<AccountSummary> _accounts = Array.Empty<AccountSummary>();
    private Principal? _me;
    private IReadOnlyList<Site> _sites = Array.Empty<Site>();
    /// <summary>
    /// Null until the identity call returns. It is passed as-is to ListSitesAsync, and the dropdown
    /// replaces it.
    /// </summary>
    private string? _selectedAccount;

    // Which deployment target the list below shows.
    private WorkloadKind _kind = WorkloadKind.Static;

    /// <summary>
    /// Array order sets the tab order. Each tab shows its label followed by the count of loaded
    /// sites of that kind.
    /// </summary>
    private static readonly (WorkloadKind Kind, string Label)[] KindTabs =
    {
        (WorkloadKind.Static, "Static"),
        (WorkloadKind.ManagedApp, "Managed app"),
        (WorkloadKind.Proxy, "Proxy"),
        (WorkloadKind.ElvitiaMail, "Elvitia Mail"),
        (WorkloadKind.AlnoVio, "Elvitia DB"),
    };

    /// <summary>
    /// A new list is built on every read, and RenderContent reads it twice. For example, five
    /// loaded sites with two of kind Proxy and _kind set to Proxy give a list of two.
    /// </summary>
    private IReadOnlyList<Site> Visible =>
        _sites.Where(s => s.Workload.Kind == _kind).ToList();

    /// <summary>
    /// Counts across all loaded sites, whatever tab is selected.
    /// </summary>
    private int Count(WorkloadKind kind) =>
        _sites.Count(s => s.Workload.Kind == kind);

    /// <summary>
    /// Lowercase wording for the empty-tab message, for example "No proxy sites yet.". Kinds
    /// without a case fall back to the enum name.
    /// </summary>
    private static string KindLabel(WorkloadKind kind) => kind switch
    {
        WorkloadKind.Static => "static",
        WorkloadKind.Proxy => "proxy",
        WorkloadKind.ManagedApp => "managed app",
        WorkloadKind.AlnoVio => "Elvitia DB",
        WorkloadKind.ElvitiaMail => "Elvitia Mail",
        _ => kind.ToString(),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Sites — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Sites</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"srv-sub\">Websites and applications for this account.</p>");

        // When CanBrowseAccounts is true, _me is not null, and the _me.AccountId reads below rely
        // on that.
        if ((_me?.CanBrowseAccounts ?? false) && _accounts.Count > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "srv-field");
            builder.AddMarkupContent(8, "<label for=\"account\">Account</label>\n        ");
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "id", "account");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(_selectedAccount));
            // Stores the new account before reloading, so ReloadAsync queries the account just
            // chosen.
            Func<string?, Task> selectAccount = async value =>
            {
                _selectedAccount = value;
                await ReloadAsync();
            };
            // The binder hands the select's string value to selectAccount. SetUpdatesAttributeName
            // marks "value" as the attribute this event updates.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, selectAccount, _selectedAccount));
            builder.SetUpdatesAttributeName("value");

            // The caller's own account is listed first, labelled "My account" when it has no name.
            if (!string.IsNullOrEmpty(_me.AccountId))
            {
                builder.OpenElement(13, "option");
                builder.AddAttribute(14, "value", _me.AccountId);
                builder.AddContent(15, _me.AccountName ?? "My account");
                builder.CloseElement();
            }

            // Skips the caller's own account so it does not appear twice. Each label is the name,
            // or the id when there is no name, followed by the site count, for example "Docs (3)".
            foreach (var account in _accounts.Where(a => a.Id != _me.AccountId))
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", account.Id);
                builder.AddContent(18, account.Name ?? account.Id);
                builder.AddContent(19, " (");
                builder.AddContent(20, account.SiteCount);
                builder.AddContent(21, ")");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(22, "<div class=\"srv-actions\" style=\"margin-bottom:1rem\"><a class=\"srv-btn primary\" href=\"sites/new\">New site</a></div>\n\n");

        builder.OpenComponent<PageState>(23);
        builder.AddComponentParameter(24, "Loading", _loading);
        builder.AddComponentParameter(25, "Error", _error);
        builder.AddAttribute(26, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "site-edit");

        builder.OpenElement(29, "nav");
        builder.AddAttribute(30, "class", "site-tabs");
        builder.AddAttribute(31, "aria-label", "Site kinds");
        foreach (var tab in KindTabs)
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", _kind == tab.Kind ? "active" : null);
            // The lambda captures this iteration's tab, so each button sets its own kind. The
            // click only changes the filter and does not reload.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kind = tab.Kind; }));
            builder.AddContent(36, tab.Label);
            builder.AddMarkupContent(37, "\n                    ");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "srv-sub");
            builder.AddAttribute(40, "style", "margin:0;display:inline");
            builder.AddContent(41, "(");
            builder.AddContent(42, Count(tab.Kind));
            builder.AddContent(43, ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(44, "\n        ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "site-pane");
        // With no sites of the selected kind, a message replaces the table.
        if (Visible.Count == 0)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "srv-empty");
            builder.AddContent(49, "No ");
            builder.AddContent(50, KindLabel(_kind));
            builder.AddContent(51, " sites yet.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(52, "table");
            builder.AddAttribute(53, "class", "srv-table");
            builder.AddMarkupContent(54, "<thead><tr><th>Name</th><th>Slug</th><th>State</th><th>Bindings</th><th>TLS</th></tr></thead>\n                    ");
            builder.OpenElement(55, "tbody");
            foreach (var site in Visible)
            {
                builder.OpenElement(56, "tr");

                builder.OpenElement(57, "td");
                builder.OpenElement(58, "a");
                builder.AddAttribute(59, "href", "sites/" + site.Id);
                builder.AddContent(60, site.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(61, "\n                                ");
                builder.OpenElement(62, "td");
                builder.AddAttribute(63, "class", "mono");
                builder.AddContent(64, site.Slug);
                builder.CloseElement();

                builder.AddMarkupContent(65, "\n                                ");
                builder.OpenElement(66, "td");
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "srv-badge " + Format.SiteBadge(site.DesiredState));
                builder.AddContent(69, site.DesiredState);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(70, "\n                                ");
                builder.OpenElement(71, "td");
                builder.AddAttribute(72, "class", "mono");
                // Host and path prefix are joined with no separator, so "example.com" and "/api"
                // give "example.com/api". Several bindings are separated by commas.
                builder.AddContent(73, string.Join(", ", site.Bindings.Select(b => b.Host + b.PathPrefix)));
                builder.CloseElement();

                builder.AddMarkupContent(74, "\n                                ");
                builder.OpenElement(75, "td");
                // Distinct lists a TLS value once even when several bindings share it.
                builder.AddContent(76, string.Join(", ", site.Bindings.Select(b => b.Tls).Distinct()));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _me = await Gateway.WhoAmIAsync();
            _selectedAccount = _me?.AccountId;
            // Accounts are fetched only for callers allowed to browse them. ReloadAsync still runs
            // when _me is null, with a null account.
            if (_me?.CanBrowseAccounts ?? false) _accounts = await Gateway.ListAccountsAsync();
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            // Only API and HTTP failures are caught here, and other exceptions propagate. Loading
            // is cleared here because a failure in WhoAmIAsync or ListAccountsAsync never reaches
            // ReloadAsync's finally block.
            _error = ex.Message;
            _loading = false;
        }
    }

    private async Task ReloadAsync()
    {
        // Clears any earlier error before the request, so a stale message does not hide a
        // successful reload.
        _loading = true;
        _error = null;
        try
        {
            _sites = await Gateway.ListSitesAsync(_selectedAccount);
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            // On failure _sites keeps the previous list, and the error is shown in its place.
            _error = ex.Message;
        }
        finally
        {
            // Runs after success and after caught failures alike, ending the loading state.
            _loading = false;
        }
    }
}
