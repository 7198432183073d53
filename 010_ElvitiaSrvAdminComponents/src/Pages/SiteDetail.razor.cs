/*
 * Code-behind for a Blazor admin page that shows and edits one site, chosen by the Id parameter.
 * LoadAsync fills the page's fields from the gateway: the site first, then nodes, certificates,
 * AlnoVio sites in the same account, 24 hours of traffic and the release bundles. It also rebuilds
 * the editable copies (binding rows, environment rows, pin, name, proxy settings) that the markup
 * binds to. Most actions follow one pattern: set _busy, clear _actionError, call the gateway, set
 * _notice, then call LoadAsync so the form shows what the server stored. Each site update sends a
 * full SiteWriteRequest copied from the loaded _site with one part replaced, so _site must be
 * loaded before any save.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System.IO;

namespace Elvitia.Srv.Admin.Components.Pages;

public partial class SiteDetail
{
    /// <summary>
    /// Route value that names the site; every change reruns LoadAsync through OnParametersSetAsync.
    /// Some actions send this Id rather than _site.Id.
    /// </summary>
    [Parameter]
    public string Id { get; set; } = string.Empty;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the loading state before LoadAsync has finished.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set around each gateway call. DeleteAsync leaves it true on success, because the page
    /// navigates away.
    /// </summary>
    private bool _busy;
    private bool _confirmingDelete;
    /// <summary>
    /// _error holds load failures, and _actionError holds failures of individual actions, so a
    /// failed save does not replace the whole page.
    /// </summary>
    private string? _error;
    private string? _actionError;
    private string? _notice;
    private Site? _site;
    /// <summary>
    /// Filled from the mail hostname only while empty, so text the user typed survives later
    /// reloads.
    /// </summary>
    private string _ptrName = string.Empty;
    private string _ptrAddress = string.Empty;
    private string _editName = string.Empty;
    private string _mailDnsIp = string.Empty;
    private AnalyticsRollup? _traffic;
    private IReadOnlyList<DeploymentBundle>? _releases;
    /// <summary>
    /// Id of the selected tab; it must match one of the ids returned by Tabs().
    /// </summary>
    private string _tab = "general";
    private string _editUpstreams = string.Empty;
    private string _editPin = string.Empty;
    private IReadOnlyList<NodeDescriptor> _nodes = Array.Empty<NodeDescriptor>();
    private bool _editPreserveHost = true;
    /// <summary>
    /// Editable environment rows. LoadEnvRows and RemoveEnv keep at least one, possibly blank, row
    /// so the form always has an input.
    /// </summary>
    private readonly List<EnvRow> _envRows = new();
    /// <summary>
    /// Form copy of the site's bindings. Dialog code finds the row being edited by reference, not
    /// by content.
    /// </summary>
    private readonly List<BindingRow> _bindingRows = new();
    /// <summary>
    /// Non-null while the binding dialog is open. It is a separate object, so edits stay out of
    /// _bindingRows until a save succeeds.
    /// </summary>
    private BindingRow? _bindingDraft;
    /// <summary>
    /// The row being edited, or null when the dialog creates a new binding.
    /// </summary>
    private BindingRow? _bindingEdit;
    private string? _bindingDialogError;
    private IReadOnlyList<CertificateDescriptor> _certificates =
        Array.Empty<CertificateDescriptor>();
    /// <summary>
    /// Set only by RefreshDboTokenAsync. LoadAsync does not clear it.
    /// </summary>
    private string? _dboToken;
    private string? _dboCopied;
    /// <summary>
    /// AlnoVio sites in the same account that a managed app may link to, sorted by name.
    /// </summary>
    private readonly List<Site> _ddbSites = new();
    /// <summary>
    /// Ids the user has ticked. Ordinal comparison means ids that differ only in case count as
    /// different.
    /// </summary>
    private readonly HashSet<string> _linkedDbIds = new(StringComparer.Ordinal);

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IAdminGateway Gateway { get; set; } = null!;

    private sealed class EnvRow
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// String form of SiteBinding for form binding. Tls holds the TlsMode name as text, and
    /// CertificateId holds "" when none is set.
    /// </summary>
    private sealed class BindingRow
    {
        public int RuntimeId { get; set; }
        public string Host { get; set; } = "";
        public string PathPrefix { get; set; } = "/";
        public string Tls { get; set; } = "Cloudflare";
        public bool RedirectHttpToHttps { get; set; } = true;
        public string CertificateId { get; set; } = "";
    }

    /// <summary>
    /// Builds the tab list from the workload type, in display order. A ManagedAppWorkload gives
    /// general, bindings, workload, environment, deploy, releases, policy, traffic. A ProxyWorkload
    /// gives only general, bindings, workload, policy, traffic.
    /// </summary>
    private IReadOnlyList<(string Id, string Label)> Tabs()
    {
        var tabs = new List<(string, string)>
        {
            ("general", "General"),
            ("bindings", "Bindings"),
            ("workload", "Workload"),
        };
        if (_site?.Workload is ManagedAppWorkload)
        {
            tabs.Add(("environment", "Environment"));
        }
        if (_site?.Workload is StaticWorkload or ManagedAppWorkload)
        {
            tabs.Add(("deploy", "Deploy"));
        }
        // While _site is null, the pattern is true and releases is listed.
        if (_site?.Workload is not (ProxyWorkload or ElvitiaMailWorkload))
        {
            tabs.Add(("releases", "Releases"));
        }
        tabs.Add(("policy", "Policy"));
        if (_site?.Workload is ElvitiaMailWorkload)
        {
            tabs.Add(("mail", "Mail"));
        }
        if (_site?.Workload is AlnoVioWorkload)
        {
            tabs.Add(("database", "Database"));
        }
        tabs.Add(("traffic", "Traffic"));
        return tabs;
    }

    /// <summary>
    /// Replaces the form rows with the site's bindings. A blank PathPrefix shows as "/", and a null
    /// CertificateId shows as "".
    /// </summary>
    private void LoadBindingRows(Site site)
    {
        _bindingRows.Clear();
        foreach (var binding in site.Bindings ?? Array.Empty<SiteBinding>())
        {
            _bindingRows.Add(new BindingRow
            {
                RuntimeId = binding.RuntimeId,
                Host = binding.Host,
                PathPrefix = string.IsNullOrWhiteSpace(binding.PathPrefix) ? "/" : binding.PathPrefix,
                Tls = binding.Tls.ToString(),
                RedirectHttpToHttps = binding.RedirectHttpToHttps,
                CertificateId = binding.CertificateId ?? "",
            });
        }
    }

    private void OpenCreateBinding()
    {
        // A new binding copies the TLS mode of the last row. Redirect starts on unless that mode
        // is "None".
        var inherit = _bindingRows.LastOrDefault()?.Tls ?? "Cloudflare";
        _bindingEdit = null;
        _bindingDialogError = null;
        _bindingDraft = new BindingRow
        {
            Tls = inherit,
            RedirectHttpToHttps = inherit != "None",
        };
    }

    private void OpenEditBinding(BindingRow row)
    {
        _bindingEdit = row;
        _bindingDialogError = null;
        // The draft is a copy, so closing the dialog without saving leaves the original row
        // untouched.
        _bindingDraft = CloneBinding(row);
    }

    private void CloseBindingDialog()
    {
        _bindingDraft = null;
        _bindingEdit = null;
        _bindingDialogError = null;
    }

    private static BindingRow CloneBinding(BindingRow row) => new()
    {
        RuntimeId = row.RuntimeId,
        Host = row.Host,
        PathPrefix = row.PathPrefix,
        Tls = row.Tls,
        RedirectHttpToHttps = row.RedirectHttpToHttps,
        CertificateId = row.CertificateId,
    };

    /// <summary>
    /// Display text for a TLS mode. An unknown value is shown as it is.
    /// </summary>
    private static string TlsLabel(string tls) => tls switch
    {
        "Cloudflare" => "Cloudflare (origin CA)",
        "Acme" => "ACME (public)",
        "Internal" => "Internal CA",
        "Provided" => "Uploaded certificate",
        "None" => "HTTP only",
        _ => tls,
    };

    /// <summary>
    /// Checks the draft, places it in a copy of the row list, rejects duplicates, then saves. On
    /// any failure the dialog stays open with _bindingDialogError set.
    /// </summary>
    private async Task SaveBindingDialogAsync()
    {
        if (_bindingDraft is null)
        {
            return;
        }
        if (!TryBuildBinding(_bindingDraft, out var next, out var error))
        {
            _bindingDialogError = error;
            return;
        }
        var updated = new List<BindingRow>();
        var replaced = false;
        foreach (var row in _bindingRows)
        {
            // Only the original row object matches here. The draft is a clone, so a row with equal
            // content is not replaced.
            if (_bindingEdit is not null && ReferenceEquals(row, _bindingEdit))
            {
                updated.Add(FromSiteBinding(next));
                replaced = true;
                continue;
            }
            updated.Add(row);
        }
        // No row was replaced, so this is a create, and the new binding goes to the end.
        if (!replaced)
        {
            updated.Add(FromSiteBinding(next));
        }
        // Checks the whole candidate list, so an edit that collides with another row is caught as
        // well. The message shows the normalized host and path, for example "/api" for input
        // "api/".
        if (HasDuplicateHostPath(updated))
        {
            _bindingDialogError = $"Duplicate binding: {next.Host}{next.PathPrefix}";
            return;
        }
        // PersistBindingsAsync sets the dialog error on a gateway failure, so returning here keeps
        // the dialog open with that message.
        if (!await PersistBindingsAsync(updated))
        {
            return;
        }
        CloseBindingDialog();
    }

    private async Task DeleteBindingAsync(BindingRow row)
    {
        // Blocks removing the last binding before any request is made. PersistBindingsAsync checks
        // again for an empty list.
        if (_bindingRows.Count <= 1)
        {
            _actionError = "A site needs at least one binding, or nothing can reach it.";
            return;
        }
        // Drops the row by reference, so a row with the same content elsewhere in the list is
        // kept.
        var updated = _bindingRows.Where(r => !ReferenceEquals(r, row)).ToList();
        await PersistBindingsAsync(updated);
    }


    private static string CertLabel(CertificateDescriptor cert)
    {
        var subjects = string.Join(", ", cert.SubjectNames);
        // A revoked certificate shows "revoked" instead of its remaining lifetime.
        var status = cert.RevokedUtc is null ? Format.Remaining(cert.NotAfterUtc) : "revoked";
        return $"{subjects} ({cert.Source}, {status})";
    }

    /// <summary>
    /// Trims the path, adds a leading slash and strips trailing slashes. For example " api/ "
    /// becomes "/api", "///" becomes "/", and null or blank becomes "/".
    /// </summary>
    private static string NormalizePath(string? path)
    {
        var value = (path ?? "").Trim();
        if (value.Length == 0)
        {
            return "/";
        }
        if (value[0] != '/')
        {
            value = "/" + value;
        }
        while (value.Length > 1 && value.EndsWith('/'))
        {
            value = value[..^1];
        }
        return value;
    }

    private void AddEnvRow()
    {
        _envRows.Add(new EnvRow());
    }

    /// <summary>
    /// Removing the last row puts back one blank row, so the editor never becomes empty.
    /// </summary>
    private void RemoveEnv(EnvRow row)
    {
        _envRows.Remove(row);
        if (_envRows.Count == 0)
        {
            _envRows.Add(new EnvRow());
        }
    }

    /// <summary>
    /// Loads environment pairs sorted case-insensitively by key, with one blank row when there are
    /// none. It also resets the linked-database ticks from the workload.
    /// </summary>
    private void LoadEnvRows(ManagedAppWorkload workload)
    {
        _envRows.Clear();
        foreach (var pair in (workload.Environment ?? new Dictionary<string, string>(StringComparer.Ordinal))
                     .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            _envRows.Add(new EnvRow { Key = pair.Key, Value = pair.Value });
        }
        if (_envRows.Count == 0)
        {
            _envRows.Add(new EnvRow());
        }
        _linkedDbIds.Clear();
        foreach (var id in workload.LinkedAlnoVioSiteIds ?? Array.Empty<string>())
        {
            _linkedDbIds.Add(id);
        }
    }

    /// <summary>
    /// The change value may arrive as a bool or as the text "true" or "on". Anything else counts as
    /// unticked.
    /// </summary>
    private void ToggleDb(string id, ChangeEventArgs e)
    {
        var on = e.Value switch
        {
            true => true,
            "true" or "on" => true,
            _ => false,
        };
        if (on)
        {
            _linkedDbIds.Add(id);
        }
        else
        {
            _linkedDbIds.Remove(id);
        }
    }

    /// <summary>
    /// Names each linked database by slug. If its id is not in _ddbSites, it falls back to the raw
    /// id.
    /// </summary>
    private string LinkedDbSummary(ManagedAppWorkload workload)
    {
        var names = new List<string>();
        foreach (var id in workload.LinkedAlnoVioSiteIds ?? Array.Empty<string>())
        {
            var db = _ddbSites.FirstOrDefault(s => s.Id == id);
            names.Add(db?.Slug ?? id);
        }
        return string.Join(", ", names);
    }

    private async Task SaveEnvironmentAsync()
    {
        if (_site?.Workload is not ManagedAppWorkload workload)
        {
            return;
        }
        // Ordinal keys, so "Path" and "PATH" are different variables. Only an exact repeat after
        // trimming counts as a duplicate.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in _envRows)
        {
            // Only the key is trimmed; values are sent exactly as typed. Rows with a blank key are
            // skipped.
            var key = row.Key.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            if (dict.ContainsKey(key))
            {
                _actionError = $"Environment variable names must be unique: {key}";
                return;
            }
            dict[key] = row.Value ?? "";
        }

        _busy = true;
        _actionError = null;
        try
        {
            // Linked ids are taken from _ddbSites in name order, so a ticked id no longer in that
            // list is dropped. Keys whose value is empty are sent in Environment and also listed
            // in ClearEnvironmentKeys.
            await Gateway.UpdateSiteAsync(_site.Id, new SiteWriteRequest
            {
                Name = _site.Name,
                Slug = _site.Slug,
                DesiredState = _site.DesiredState,
                Bindings = _site.Bindings,
                Workload = workload with
                {
                    Environment = dict,
                    LinkedAlnoVioSiteIds = _ddbSites
                        .Select(d => d.Id)
                        .Where(_linkedDbIds.Contains)
                        .ToList(),
                },
                Policy = _site.Policy,
                ClearEnvironmentKeys = dict
                    .Where(e => e.Value.Length == 0)
                    .Select(e => e.Key)
                    .ToList(),
            });
            _notice = "Environment saved. Nodes restart this app on the next poll and inject SRV_ALNOVIO_* for linked databases.";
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
    /// Release bundles whose Notes mark them as database packages, or none when releases are not
    /// loaded.
    /// </summary>
    private IReadOnlyList<DeploymentBundle> DatabasePackages =>
        _releases?.Where(r => AlnoVioPackageRoles.IsDatabase(r.Notes)).ToArray()
        ?? Array.Empty<DeploymentBundle>();

    private IReadOnlyList<DeploymentBundle> TokensPackages =>
        _releases?.Where(r => AlnoVioPackageRoles.IsTokens(r.Notes)).ToArray()
        ?? Array.Empty<DeploymentBundle>();

    /// <summary>
    /// True when this bundle is the AlnoVio workload's active database package. For any other
    /// workload the left side is null.
    /// </summary>
    private bool IsActiveDatabase(DeploymentBundle release) =>
        string.Equals(
            (_site?.Workload as AlnoVioWorkload)?.DatabasePackageId,
            release.Id,
            StringComparison.Ordinal);

    private bool IsActiveTokens(DeploymentBundle release) =>
        string.Equals(
            (_site?.Workload as AlnoVioWorkload)?.TokensPackageId,
            release.Id,
            StringComparison.Ordinal);

    /// <summary>
    /// True for an AlnoVio workload that names a non-blank TokensPath.
    /// </summary>
    private bool UsesLocalTokensPath =>
        _site?.Workload is AlnoVioWorkload workload
        && !string.IsNullOrWhiteSpace(workload.TokensPath);

    /// <summary>
    /// Asks the gateway for a new dbo token and shows it. It uses the returned site directly
    /// instead of calling LoadAsync, so binding rows, nodes and traffic are not refreshed. It then
    /// switches to the database tab.
    /// </summary>
    private async Task RefreshDboTokenAsync()
    {
        _busy = true;
        _actionError = null;
        _notice = null;
        _dboCopied = null;
        try
        {
            var updated = await Gateway.RefreshAlnoVioTokenAsync(Id);
            _dboToken = updated.AlnoVioBootstrapToken;
            _notice = "New dbo token package activated. Nodes pull it on the next poll.";
            _site = updated;
            _tab = "database";
            if (_site.Workload is not ProxyWorkload)
            {
                // Only the release list is refetched, so the new token package shows up there.
                _releases = await Gateway.ListBundlesAsync(_site.Id);
            }
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Copies text with the browser clipboard API through JS interop. Any failure, such as the API
    /// being unavailable, shows a hint to copy by hand.
    /// </summary>
    private async Task CopyDboAsync(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        try
        {
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _dboCopied = "Copied.";
        }
        catch
        {
            _dboCopied = "Select the text and copy it — clipboard is not available here.";
        }
    }

    /// <summary>
    /// Runs on the first render and again whenever a parameter such as Id changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Makes this bundle the one served, then reloads so the active release is shown.
    /// </summary>
    private async Task ActivateAsync(DeploymentBundle release)
    {
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            await Gateway.ActivateBundleAsync(release.Id);
            _notice = $"Now serving v{release.Version}. Nodes pick it up within a few seconds.";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Fetches the site, then the supporting lists. If the nodes or certificates call fails, that
    /// list is just emptied. A failure in the sites, analytics or bundles call ends the load, with
    /// its message in _error. If the site is missing, nothing else is loaded.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            _site = await Gateway.GetSiteAsync(Id);
            if (_site is null)
            {
                _error = "That site no longer exists.";
                return;
            }
            _editName = _site.Name;
            LoadBindingRows(_site);
            // The pin editor starts from the stored pin, or "" when there is none.
            _editPin = _site.Policy?.PinnedNodeId ?? "";
            try
            {
                _nodes = await Gateway.ListNodesAsync();
            }
            catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
            {
                _nodes = Array.Empty<NodeDescriptor>();
            }
            try
            {
                _certificates = await Gateway.ListCertificatesAsync();
            }
            catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
            {
                _certificates = Array.Empty<CertificateDescriptor>();
            }
            if (_site.Workload is ManagedAppWorkload envWorkload)
            {
                LoadEnvRows(envWorkload);
            }
            _ddbSites.Clear();
            // Only AlnoVio sites in the same account, compared by exact ordinal id, can be
            // linked.
            foreach (var candidate in await Gateway.ListSitesAsync() ?? Array.Empty<Site>())
            {
                if (candidate.Workload is AlnoVioWorkload
                    && string.Equals(candidate.AccountId, _site.AccountId, StringComparison.Ordinal))
                {
                    _ddbSites.Add(candidate);
                }
            }
            // Sorted case-insensitively by name for the link checkboxes, and that order also sets
            // the order of saved links.
            _ddbSites.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // Proxy edit fields are reset from the server on every load, so unsaved edits are lost
            // after any action.
            if (_site.Workload is ProxyWorkload proxy)
            {
                _editUpstreams = string.Join(", ", proxy.Upstreams);
                _editPreserveHost = proxy.PreserveHostHeader;
            }
            if (_site.Workload is ElvitiaMailWorkload mail
                && string.IsNullOrWhiteSpace(_ptrName))
            {
                var host = mail.Hostname?.Trim() ?? "";
                // Only a host with at least one dot and no trailing dot is used as the PTR name. A
                // single-label host leaves the field empty.
                if (host.Contains('.') && !host.EndsWith('.'))
                {
                    _ptrName = host;
                }
            }
            // Hourly traffic for the last 24 hours. Only its summary is kept.
            var analytics = await Gateway.AnalyticsAsync(
                _site.Id,
                RollupGranularity.Hour,
                hours: 24);
            _traffic = analytics.Summary;
            // Proxy sites have no release bundles, so none are fetched for them.
            if (_site.Workload is not ProxyWorkload)
            {
                _releases = await Gateway.ListBundlesAsync(_site.Id);
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Uploads the picked file as a "database" package. If no file was picked, nothing happens.
    /// </summary>
    private async Task OnDatabaseUpload(InputFileChangeEventArgs e)
    {
        if (e.File is null)
        {
            return;
        }
        await UploadPackageAsync(e.File, "database");
    }

    /// <summary>
    /// Uploads the picked file as a "tokens" package. If no file was picked, nothing happens.
    /// </summary>
    private async Task OnTokensUpload(InputFileChangeEventArgs e)
    {
        if (e.File is null)
        {
            return;
        }
        await UploadPackageAsync(e.File, "tokens");
    }

    /// <summary>
    /// Streams the file to the gateway under the given role and always activates it. The read cap
    /// is 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    private async Task UploadPackageAsync(IBrowserFile file, string role)
    {
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            await using var stream = file.OpenReadStream(512L * 1024 * 1024);
            var uploaded = await Gateway.UploadAlnoVioPackageAsync(
                Id,
                stream,
                role,
                file.Name,
                activate: true);
            _notice = role == "tokens"
                ? $"Tokens package v{uploaded.Version} uploaded and activated. Nodes pull it within a poll."
                : $"Database package v{uploaded.Version} uploaded and activated. Nodes pull it within a poll.";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException or IOException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Lists pin targets: nodes that have not departed, Ready ones first (false sorts before true),
    /// then by name. Each id appears once. If the current pin names no listed node, one extra entry
    /// with Health Departed is added, so the pin still shows as selectable.
    /// </summary>
    private IEnumerable<NodeDescriptor> PinChoices()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in _nodes
            .Where(n => n.Health != NodeHealth.Departed)
            .OrderBy(n => n.Health != NodeHealth.Ready)
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!seen.Add(node.Id))
            {
                continue;
            }
            yield return node;
        }
        var pin = _editPin.Trim();
        // seen.Add fails when the pin already matched a roster node, so no second entry is added.
        if (pin.Length > 0 && seen.Add(pin))
        {
            yield return new NodeDescriptor
            {
                Id = pin,
                Name = pin,
                Endpoint = new Uri("http://127.0.0.1/"),
                Health = NodeHealth.Departed,
            };
        }
    }

    /// <summary>
    /// Health text for the pin dropdown. Departed reads "not in roster", which is how the extra
    /// entry from PinChoices shows.
    /// </summary>
    private static string PinLabel(NodeDescriptor node)
    {
        var state = node.Health switch
        {
            NodeHealth.Ready => "Ready",
            NodeHealth.Unhealthy => "Unhealthy",
            NodeHealth.Draining => "Draining",
            NodeHealth.Joining => "Joining",
            NodeHealth.Departed => "not in roster",
            _ => node.Health.ToString(),
        };
        return $"{node.Name} ({state})";
    }

    /// <summary>
    /// A mail site must keep a pin. For other sites, a blank pin is saved as null, which clears it.
    /// </summary>
    private async Task SavePinAsync()
    {
        if (_site is null)
        {
            return;
        }
        var pin = _editPin.Trim();
        if (_site.Workload is ElvitiaMailWorkload && pin.Length == 0)
        {
            _actionError = "A mail site needs a pinned node.";
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.UpdateSiteAsync(_site.Id, new SiteWriteRequest
            {
                Name = _site.Name,
                Slug = _site.Slug,
                DesiredState = _site.DesiredState,
                Bindings = _site.Bindings,
                Workload = _site.Workload,
                Policy = _site.Policy with
                {
                    PinnedNodeId = pin.Length == 0 ? null : pin,
                },
            });
            _notice = pin.Length == 0
                ? "Pin cleared. Every Ready node will run this site."
                : "Pin saved. Other nodes stop this site; the pinned node picks it up on the next poll.";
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
    /// Splits the upstream text on commas, trimming and dropping blanks. For example "a, ,b" gives
    /// ["a","b"]. At least one upstream must remain.
    /// </summary>
    private async Task SaveProxyWorkloadAsync()
    {
        if (_site?.Workload is not ProxyWorkload proxy)
        {
            return;
        }
        var upstreams = _editUpstreams
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (upstreams.Count == 0)
        {
            _actionError = "A proxy site needs at least one upstream.";
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.UpdateSiteAsync(_site.Id, new SiteWriteRequest
            {
                Name = _site.Name,
                Slug = _site.Slug,
                DesiredState = _site.DesiredState,
                Bindings = _site.Bindings,
                Workload = proxy with { Upstreams = upstreams, PreserveHostHeader = _editPreserveHost },
                Policy = _site.Policy,
            });
            _notice = "Workload saved. Nodes forward to the new upstreams on the next poll.";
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
    /// Only the name changes. A blank name keeps the current one, and any other name is trimmed.
    /// </summary>
    private async Task SaveSiteAsync()
    {
        if (_site is null)
        {
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.UpdateSiteAsync(_site.Id, new SiteWriteRequest
            {
                Name = string.IsNullOrWhiteSpace(_editName) ? _site.Name : _editName.Trim(),
                Slug = _site.Slug,
                DesiredState = _site.DesiredState,
                Bindings = _site.Bindings,
                Workload = _site.Workload,
                Policy = _site.Policy,
            });
            _notice = "Name saved.";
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
    /// Turns a form row into a SiteBinding. The host must be non-blank and the TLS text must parse
    /// as TlsMode, ignoring case. Redirect is forced off for TlsMode.None, and CertificateId is
    /// kept only for TlsMode.Provided, trimmed, or null when blank.
    /// </summary>
    private static bool TryBuildBinding(
        BindingRow row,
        out SiteBinding? binding,
        out string? error)
    {
        binding = null;
        error = null;
        var host = row.Host.Trim();
        if (host.Length == 0)
        {
            error = "Every binding needs a host.";
            return false;
        }
        if (!Enum.TryParse<TlsMode>(row.Tls, ignoreCase: true, out var tls))
        {
            error = $"Unknown TLS mode: {row.Tls}";
            return false;
        }
        var certificateId = string.IsNullOrWhiteSpace(row.CertificateId)
            ? null
            : row.CertificateId.Trim();
        binding = new SiteBinding
        {
            RuntimeId = row.RuntimeId,
            Host = host,
            PathPrefix = NormalizePath(row.PathPrefix),
            Tls = tls,
            RedirectHttpToHttps = tls != TlsMode.None && row.RedirectHttpToHttps,
            CertificateId = tls == TlsMode.Provided ? certificateId : null,
        };
        return true;
    }

    /// <summary>
    /// Same mapping as LoadBindingRows, used for the row built from a saved dialog draft.
    /// </summary>
    private static BindingRow FromSiteBinding(SiteBinding binding) => new()
    {
        RuntimeId = binding.RuntimeId,
        Host = binding.Host,
        PathPrefix = string.IsNullOrWhiteSpace(binding.PathPrefix) ? "/" : binding.PathPrefix,
        Tls = binding.Tls.ToString(),
        RedirectHttpToHttps = binding.RedirectHttpToHttps,
        CertificateId = binding.CertificateId ?? "",
    };

    /// <summary>
    /// A binding's key is its trimmed host, a space and its normalized path, compared ignoring
    /// case. So "Example.com" with "/api/" and "example.com" with "api" collide. Rows with a blank
    /// host are skipped here.
    /// </summary>
    private static bool HasDuplicateHostPath(IReadOnlyList<BindingRow> rows)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var host = row.Host.Trim();
            if (host.Length == 0)
            {
                continue;
            }
            if (!seen.Add(host + " " + NormalizePath(row.PathPrefix)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Validates every row, saves the full binding list and reloads. It returns true only when the
    /// gateway accepted the list, so callers can close the dialog. The first invalid row stops the
    /// save with its error.
    /// </summary>
    private async Task<bool> PersistBindingsAsync(IReadOnlyList<BindingRow> rows)
    {
        if (_site is null)
        {
            return false;
        }
        var bindings = new List<SiteBinding>();
        foreach (var row in rows)
        {
            if (!TryBuildBinding(row, out var binding, out var error))
            {
                _actionError = error;
                return false;
            }
            bindings.Add(binding!);
        }
        // Reached when rows is empty, which keeps a site from being saved with no bindings.
        if (bindings.Count == 0)
        {
            _actionError = "A site needs at least one binding, or nothing can reach it.";
            return false;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.UpdateSiteAsync(_site.Id, new SiteWriteRequest
            {
                Name = _site.Name,
                Slug = _site.Slug,
                DesiredState = _site.DesiredState,
                Bindings = bindings,
                Workload = _site.Workload,
                Policy = _site.Policy,
            });
            _notice = "Bindings saved. The data plane picks this up on the next poll.";
            await LoadAsync();
            return true;
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
            // Sets the dialog error too, so a failure is visible whether or not the dialog is
            // open.
            _bindingDialogError = ex.Message;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Uploads the chosen zip as a new bundle for this site, with the same 536,870,912-byte read
    /// cap as package uploads, then reloads.
    /// </summary>
    private async Task OnDeployZip(InputFileChangeEventArgs e)
    {
        if (_site is null)
        {
            return;
        }
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            await using var stream = e.File.OpenReadStream(512L * 1024 * 1024);
            await Gateway.UploadBundleZipAsync(_site.Id, stream);
            _notice = $"Deployed {e.File.Name}. Nodes pull it within a poll.";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or IOException or InvalidOperationException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Publishes mail DNS for the trimmed address. There is no reload afterward, because the notice
    /// is the only result shown.
    /// </summary>
    private async Task PublishMailDnsAsync()
    {
        if (_site is null)
        {
            return;
        }
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.PublishMailDnsAsync(
                _site.Id,
                new MailDnsRequest { Address = _mailDnsIp.Trim() });
            _notice = "Mail DNS published.";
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
    /// Sends the PTR name and address as entered, without trimming. After success, the reload shows
    /// the site's new state.
    /// </summary>
    private async Task VerifyPtrAsync()
    {
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            await Gateway.VerifyMailPtrAsync(
                Id,
                new MailPtrRequest
                {
                    Name = _ptrName,
                    Address = _ptrAddress,
                });
            _notice = "PTR verified. MX and start are allowed.";
            await LoadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException or InvalidOperationException)
        {
            _actionError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Passes the verb to the gateway unchanged. The notice text depends on the verb, and unknown
    /// verbs get a generic "Done.".
    /// </summary>
    private async Task ActAsync(string verb)
    {
        _busy = true;
        _actionError = null;
        _notice = null;
        try
        {
            await Gateway.SetSiteStateAsync(Id, verb);
            _notice = verb switch
            {
                "stop" => "Stopped. Its bindings now answer 503 rather than 404.",
                "start" => "Started. The data plane picks this up within one poll interval.",
                "restart" => "Restarting on every node running it.",
                _ => "Done.",
            };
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
    /// On success it navigates to the relative "sites" path and leaves _busy set. On failure it
    /// shows the error and re-enables the page.
    /// </summary>
    private async Task DeleteAsync()
    {
        _busy = true;
        _actionError = null;
        try
        {
            await Gateway.DeleteSiteAsync(Id);
            Nav.NavigateTo("sites");
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _actionError = ex.Message;
            _busy = false;
        }
    }
}
