/*
 * Razor page code for the /domains route that loads provider statuses and managed domains from the
 * admin gateway, attaches an existing domain with a chosen DNS provider, and stores provider
 * credentials. Loading runs once on initialization, and attach and save each call the gateway and
 * then re-list to refresh the page. A single _dialog string selects the open dialog, and _busy
 * stops it closing while a call is in flight. Credential fields are cleared on open, on close and
 * after a successful save. SrvApiException and HttpRequestException become shown messages; other
 * exceptions propagate.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;

namespace Elvitia.Srv.Admin.Components.Pages;

[Route("/domains")]
public partial class Domains
{
    [Inject] private IAdminGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Starts true so the page shows loading until the finally in OnInitializedAsync clears it,
    /// even after a failure.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    private string? _saveError;
    private string? _saved;
    private string? _attachError;

    private string _attachName = "";
    private string _attachDns = "cloudflare";

    private IReadOnlyList<ManagedDomain> _domains = [];
    private IReadOnlyList<ProviderStatus> _providers = [];

    /// <summary>
    /// Which dialog is open — the provider name, or <c>"attach"</c>. Null closes them.
    /// One dialog at a time.
    /// </summary>
    private string? _dialog;
    private bool _busy;

    public string? CfToken { get; set; }

    public string? GdKey { get; set; }
    public string? GdSecret { get; set; }
    public string? GdEnvironment { get; set; }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Providers load first, so if this call throws, the domain list stays empty and only
            // the error shows.
            _providers = await Gateway.ListProvidersAsync();
            _domains = await Gateway.ListDomainsAsync();
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException)
        {
            _error = e.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Active gives "ok", Registering "warn", Expired or Misconfigured "bad", and any other status
    /// an empty string.
    /// </summary>
    private static string Badge(DomainStatus status) => status switch
    {
        DomainStatus.Active => "ok",
        DomainStatus.Registering => "warn",
        DomainStatus.Expired or DomainStatus.Misconfigured => "bad",
        _ => string.Empty,
    };

    private void OpenDialog(string provider)
    {
        _dialog = provider;
        _saveError = null;
        CfToken = null;
        GdKey = GdSecret = GdEnvironment = null;
    }

    private void CloseDialog()
    {
        // A close during a save or attach is ignored, so the dialog and any error stay visible.
        if (_busy)
        {
            return;
        }
        _dialog = null;
        _saveError = null;
        CfToken = null;
        GdKey = GdSecret = GdEnvironment = null;
    }

    private async Task AttachAsync()
    {
        if (string.IsNullOrWhiteSpace(_attachName))
        {
            _saveError = "A domain name is required.";
            return;
        }
        _busy = true;
        _saveError = null;
        _attachError = null;
        try
        {
            // The name is trimmed before sending; the dialog and input clear only after success,
            // so a failed attach keeps the typed name.
            await Gateway.AttachDomainAsync(new AttachDomainRequest
            {
                Name = _attachName.Trim(),
                Register = false,
                DnsProvider = _attachDns,
            });
            _dialog = null;
            _attachName = "";
            _domains = await Gateway.ListDomainsAsync();
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException)
        {
            _saveError = e.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Null fields become empty strings here, and SaveAsync then drops them.
    /// </summary>
    private Task SaveCloudflareAsync() => SaveAsync("cloudflare", new(StringComparer.Ordinal)
    {
        ["api-token"] = CfToken ?? "",
    });

    private Task SaveGoDaddyAsync() => SaveAsync("godaddy", new(StringComparer.Ordinal)
    {
        ["api-key"] = GdKey ?? "",
        ["api-secret"] = GdSecret ?? "",
        ["environment"] = GdEnvironment ?? "",
    });

    private async Task SaveAsync(string provider, Dictionary<string, string> credentials)
    {
        // Drop blanks rather than storing them — an empty entry is not a token and only masks it.
        foreach (var key in credentials.Keys.ToList())
        {
            if (string.IsNullOrWhiteSpace(credentials[key]))
            {
                credentials.Remove(key);
            }
        }
        if (credentials.Count == 0)
        {
            _saveError = "Enter at least one value to store. Blank fields are left unchanged.";
            return;
        }

        _busy = true;
        _saveError = null;
        _saved = null;
        try
        {
            var response = await Gateway.SetProviderCredentialsAsync(provider, credentials);
            // Holds the provider name echoed back by the gateway, not the one passed in.
            _saved = response.Provider;
            _dialog = null;
            CfToken = null;
            GdKey = GdSecret = GdEnvironment = null;
            _providers = await Gateway.ListProvidersAsync();
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException)
        {
            _saveError = e.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
