/*
 * Blazor page code that lists live API tokens, mints new ones through the admin gateway and
 * revokes them. On startup it loads the signed-in principal, the roles and the sites, picks a
 * default role the caller can issue, then loads the token list. Creating a token stores the raw
 * secret in _minted, which the CLI login command and the MCP JSON snippet are built from, then
 * reloads the list. The _busy, _loading and two error fields carry progress and failures for the
 * markup to show.
 */
using System.Net.Http;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// API tokens: mint new ones (shown once) and revoke old ones.
/// </summary>
[Route("/tokens")]
public partial class Tokens : ComponentBase
{
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    /// <summary>
    /// Starts true so the list reads as loading until the first ReloadAsync finishes.
    /// </summary>
    private bool _loading = true;
    private bool _busy;
    private string? _error;
    private string? _listError;
    /// <summary>
    /// Reloads and revokes never clear this, so the snippets stay visible until another mint
    /// replaces the value.
    /// </summary>
    private string? _minted;
    private string? _copied;

    private string _name = string.Empty;
    /// <summary>
    /// Replaced in OnInitializedAsync when the caller cannot issue this role.
    /// </summary>
    private string _roleId = "role-deployer";
    private string _siteId = "";
    /// <summary>
    /// Form text: CreateAsync treats anything non-numeric, zero or negative as no expiry.
    /// </summary>
    private string _days = "0";
    private bool _isAgent = true;

    private IReadOnlyList<ApiToken> _tokens = Array.Empty<ApiToken>();
    private IReadOnlyList<Role> _roles = Array.Empty<Role>();
    private IReadOnlyList<Elvitia.Srv.Abstractions.Sites.Site> _sites = Array.Empty<Elvitia.Srv.Abstractions.Sites.Site>();
    private Principal? _me;

    /// <summary>Only the roles the signed-in operator holds can be issued — the server enforces the same thing.</summary>
    private IEnumerable<Role> IssuableRoles =>
        _me is null ? _roles : _roles.Where(r => _me.Can(r.Permissions));

    /// <summary>
    /// The control endpoint to hand out — the one the admin UI itself is talking to,
    /// so a token minted here points a CLI or an agent at the right place.
    /// </summary>
    private string ControlBase => Nav.BaseUri.TrimEnd('/');

    private string CliLogin => _minted is null
        ? ""
        : $"srv auth login --server {ControlBase} --token {_minted}";

    /// <summary>
    /// Doubled braces in the interpolated parts produce literal JSON braces, and the url is the
    /// control base with /mcp appended.
    /// </summary>
    private string McpJson => _minted is null
        ? ""
        : "{\n  \"mcpServers\": {\n    \"elvitia-srv\": {\n      \"type\": \"http\",\n" +
          $"      \"url\": \"{ControlBase}/mcp\",\n" +
          $"      \"headers\": {{ \"Authorization\": \"Bearer {_minted}\" }}\n    }}\n  }}\n}}";

    protected override async Task OnInitializedAsync()
    {
        // Whoever is issuing tokens must hold the permissions they carry: offer only those roles.
        try
        {
            _me = await Gateway.WhoAmIAsync();
            _roles = await Gateway.ListRolesAsync();
            _sites = await Gateway.ListSitesAsync();
            // When _me is null every role counts as issuable; with no issuable roles at all the
            // fallback is "role-viewer".
            if (IssuableRoles.All(r => r.Id != _roleId))
            {
                _roleId = IssuableRoles.FirstOrDefault()?.Id ?? "role-viewer";
            }
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }

        // Runs even when the lookups above failed, so the list can still load; its failures go to
        // _listError, not _error.
        await ReloadAsync();
    }

    private string RoleName(string roleId) =>
        _roles.FirstOrDefault(r => r.Id == roleId)?.Name ?? roleId;

    private async Task CopyAsync(string text)
    {
        try
        {
            // Any failure here, such as a missing clipboard permission, falls through to the
            // manual-copy hint.
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copied = "Copied.";
        }
        catch
        {
            _copied = "Select the text and copy it — clipboard is not available here.";
        }
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        _listError = null;
        try
        {
            // The console is for managing live tokens.
            _tokens = [.. (await Gateway.ListTokensAsync()).Where(t => !t.Revoked)];
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _listError = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(_name))
        {
            _error = "A name is required, so this token can be recognised later.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_roleId))
        {
            _error = "Pick a role.";
            return;
        }

        _busy = true;
        _error = null;
        _copied = null;
        try
        {
            // For example "30" expires the token 30 days from now, while "abc" or "-2" gives 0 and
            // no expiry.
            var days = int.TryParse(_days, out var d) ? d : 0;
            var created = await Gateway.CreateTokenAsync(new CreateTokenRequest
            {
                Name = _name.Trim(),
                RoleId = _roleId,
                SiteId = string.IsNullOrWhiteSpace(_siteId) ? null : _siteId,
                Kind = _isAgent ? TokenKind.Agent : TokenKind.Automation,
                ExpiresUtc = days > 0 ? DateTimeOffset.UtcNow.AddDays(days) : null,
            });
            _minted = created.Token;
            // The raw token is shown once and never again.
            _name = string.Empty;
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RevokeAsync(string id)
    {
        _busy = true;
        _error = null;
        try
        {
            await Gateway.RevokeTokenAsync(id);
            // Skipped if the revoke throws, leaving the list as it was.
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
