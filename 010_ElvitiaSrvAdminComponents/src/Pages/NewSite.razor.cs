/*
 * Backs the Blazor page at /sites/new, which gathers a new site's settings, checks them and
 * creates the site through IAdminGateway. On load it fetches the node list and pins the only Ready
 * node when there is exactly one. CreateAsync runs Validate first, then builds the host bindings,
 * a workload chosen by _kind and an optional policy, and sends one SiteWriteRequest. Database and
 * tokens files are uploaded only after that call returns, because the uploads need the new site's
 * Id. If the response carries a bootstrap token, the page stays open to show it and ContinueToSite
 * navigates later; otherwise it goes straight to the site page.
 */
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// New-site form. One flow for every workload kind; the kind-specific panels are the
/// only part that branches.
/// </summary>
[Route("/sites/new")]
public partial class NewSite : ComponentBase
{
    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IAdminGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Holds the message from validation or from a failed API call; null means there is nothing to
    /// show.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set during creation and cleared on failure or when a token is shown; it is left set when the
    /// page navigates away.
    /// </summary>
    private bool _busy;

    private string _name = string.Empty;
    private string _slug = string.Empty;
    private string _hosts = string.Empty;
    private string _path = "/";
    /// <summary>
    /// Compared as plain strings, so any value other than "proxy", "managedApp", "alnoVio" or
    /// "elvitiaMail" (including "static") builds a StaticWorkload.
    /// </summary>
    private string _kind = "static";
    private bool _spaFallback;
    private string _bundleId = string.Empty;
    private string _upstreams = string.Empty;
    private int _instances = 1;
    /// <summary>
    /// Stores a TlsMode member name, which CreateAsync turns back into the enum with Enum.Parse.
    /// </summary>
    private string _tls = nameof(TlsMode.Cloudflare);
    private IReadOnlyList<NodeDescriptor> _nodes = [];
    private bool _startNow = true;
    /// <summary>
    /// Optional. It is sent trimmed only when not blank, and in "empty" mode it must be at least 16
    /// characters after trimming.
    /// </summary>
    private string _dboToken = string.Empty;
    /// <summary>
    /// Set together with _createdId when the server returns a bootstrap token, which keeps the user
    /// on this page.
    /// </summary>
    private string? _shownToken;
    private string? _createdId;
    private string? _copied;

    // alnoVio — “upload” and “paths” decide which packages to require.
    // “empty” is the normal first bring-up: Control creates an empty seed and a
    // dbo bootstrap token, and nodes pull them.
    private bool _agentSchema = true;
    /// <summary>
    /// One of "empty", "upload" or "paths"; it decides which inputs Validate requires and what
    /// CreateAsync sends.
    /// </summary>
    private string _dbMode = "empty";
    private IBrowserFile? _databaseFile;
    private IBrowserFile? _tokensFile;
    private string _databasePath = string.Empty;
    private string _tokensPath = string.Empty;
    private string _pinnedNodeId = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _nodes = await Gateway.ListNodesAsync();
            // Auto-pins only when no node is chosen yet and exactly one node is Ready; with two
            // Ready nodes the field stays empty.
            if (string.IsNullOrWhiteSpace(_pinnedNodeId))
            {
                var ready = _nodes.Where(n => n.Health == NodeHealth.Ready).ToList();
                if (ready.Count == 1)
                {
                    _pinnedNodeId = ready[0].Id;
                }
            }
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException)
        {
            // A failed node load leaves an empty list instead of failing the page; other exception
            // types still propagate.
            _nodes = [];
        }
    }

    private void OnDatabaseFile(InputFileChangeEventArgs e) => _databaseFile = e.File;
    private void OnTokensFile(InputFileChangeEventArgs e) => _tokensFile = e.File;

    private async Task CreateAsync()
    {
        // Validate returns the first rule that fails, or null when all pass.
        _error = Validate();
        if (_error is not null)
        {
            return;
        }

        _busy = true;
        try
        {
            var tls = Enum.Parse<TlsMode>(_tls);
            var bindingHosts = Split(_hosts);
            if (bindingHosts.Count == 0 && _kind == "elvitiaMail")
            {
                // A mail site may have no hosts, so it gets a single wildcard binding instead.
                bindingHosts = ["*"];
            }

            var bindings = bindingHosts.Select(host => new SiteBinding
            {
                Host = host,
                PathPrefix = string.IsNullOrWhiteSpace(_path) ? "/" : _path,
                Tls = tls,
            }).ToArray();

            SiteWorkload workload = _kind switch
            {
                "proxy" => new ProxyWorkload { Upstreams = Split(_upstreams) },
                "managedApp" => new ManagedAppWorkload
                {
                    BundleId = _bundleId,
                    BundleHash = "unverified",
                    InstancesPerNode = Math.Max(1, _instances),
                },
                "alnoVio" => new AlnoVioWorkload
                {
                    DatabasePath = _dbMode == "paths" ? _databasePath.Trim() : string.Empty,
                    TokensPath = _dbMode == "paths" ? _tokensPath.Trim() : string.Empty,
                    AgentSchema = _agentSchema,
                },
                "elvitiaMail" => new ElvitiaMailWorkload(),
                _ => new StaticWorkload
                {
                    BundleId = _bundleId,
                    BundleHash = "unverified",
                    SpaFallback = _spaFallback,
                },
            };

            var site = await Gateway.CreateSiteAsync(new SiteWriteRequest
            {
                Name = string.IsNullOrWhiteSpace(_name) ? _slug : _name,
                Slug = _slug,
                DesiredState = _kind == "elvitiaMail" || !_startNow
                    ? SiteState.Stopped
                    : SiteState.Running,
                Bindings = bindings,
                Workload = workload,
                Policy = _kind switch
                {
                    "elvitiaMail" => new SitePolicy
                    {
                        PinnedNodeId = _pinnedNodeId.Trim(),
                    },
                    "managedApp" => new SitePolicy
                    {
                        Affinity = SessionAffinity.Cookie,
                        AffinityCookieName = "srv_affinity",
                    },
                    _ => null,
                },
                AlnoVioBootstrapToken = string.IsNullOrWhiteSpace(_dboToken)
                    ? null
                    : _dboToken.Trim(),
            });

            // Upload = one .ddb / .zip seed. Paths = node-local files. No file and no
            // paths (“empty”) means the provider programs a fresh seed server-side.
            if (_kind == "alnoVio"
                && _dbMode == "upload")
            {
                // Each file may be at most 512 MiB; a larger file makes OpenReadStream throw an
                // IOException, which the catch below reports.
                const long maxBytes = 512L * 1024 * 1024;
                if (_databaseFile is not null)
                {
                    await using var stream = _databaseFile.OpenReadStream(maxBytes);
                    await Gateway.UploadAlnoVioPackageAsync(
                        site.Id, stream, "database", _databaseFile.Name);
                }

                // The tokens file is optional, since Validate only requires the database file in
                // upload mode.
                if (_tokensFile is not null)
                {
                    await using var stream = _tokensFile.OpenReadStream(maxBytes);
                    await Gateway.UploadAlnoVioPackageAsync(
                        site.Id, stream, "tokens", _tokensFile.Name);
                }
            }

            // The returned token is shown here instead of navigating, so the user can copy it
            // before moving on.
            if (!string.IsNullOrEmpty(site.AlnoVioBootstrapToken))
            {
                _shownToken = site.AlnoVioBootstrapToken;
                _createdId = site.Id;
                _busy = false;
                return;
            }

            Nav.NavigateTo($"sites/{site.Id}");
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException or InvalidOperationException or System.IO.IOException)
        {
            // An error raised after CreateSiteAsync, such as a failed upload, is shown here even
            // though the site already exists on the server.
            _error = e.Message;
            _busy = false;
        }
    }

    private void ContinueToSite()
    {
        // Does anything only after a token screen has recorded the created site's Id.
        if (_createdId is not null)
        {
            Nav.NavigateTo($"sites/{_createdId}");
        }
    }

    private async Task CopyAsync(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            // Any exception from the clipboard call, including one thrown by JS interop, falls
            // through to the manual-copy message.
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copied = "Copied.";
        }
        catch
        {
            _copied = "Select the text and copy it — clipboard is not available here.";
        }
    }

    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(_slug))
        {
            return "A slug is required.";
        }

        // Only ASCII letters, digits and hyphens are allowed, with upper case accepted: "My-Site"
        // passes and "my_site" fails.
        if (!_slug.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
        {
            return "A slug may contain only letters, digits and hyphens.";
        }

        // Uses the same Split as CreateAsync, so the hosts counted here are the ones bound.
        if (_kind != "elvitiaMail" && Split(_hosts).Count == 0)
        {
            return "At least one host is required, or nothing can reach the site.";
        }

        switch (_kind)
        {
            case "proxy":
                if (Split(_upstreams).Count == 0)
                {
                    return "A proxy site needs at least one upstream.";
                }

                break;

            case "alnoVio":
                if (_dbMode == "upload" && _databaseFile is null)
                {
                    return "Choose a database seed file, or switch to “New empty database”.";
                }

                // The length rule applies only in "empty" mode; a blank token is allowed and lets
                // the server generate one.
                if (_dbMode == "empty"
                    && !string.IsNullOrWhiteSpace(_dboToken)
                    && _dboToken.Trim().Length < 16)
                {
                    return "A dbo token must be at least 16 characters, or leave it empty to generate one.";
                }

                if (_dbMode == "paths" &&
                    (string.IsNullOrWhiteSpace(_databasePath) || string.IsNullOrWhiteSpace(_tokensPath)))
                {
                    return "Node-local mode needs both a database path and a tokens path.";
                }

                break;

            case "elvitiaMail":
                if (string.IsNullOrWhiteSpace(_pinnedNodeId))
                {
                    return "A mail site needs a pinned node.";
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones, so "a.com, ,b.com" gives two
    /// entries.
    /// </summary>
    private static IReadOnlyList<string> Split(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
