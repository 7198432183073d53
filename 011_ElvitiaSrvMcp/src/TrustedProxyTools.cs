using System.ComponentModel;
using System.Net;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Elvitia.Srv.Mcp;

/// <summary>
/// The forwarding proxies whose X-Forwarded-Proto the control plane believes, read and replaced
/// through the same <see cref="ITrustedProxySettings"/> the REST API and console use.
/// </summary>
[McpServerToolType]
public sealed class TrustedProxyTools
{
    private readonly AgentGuard guard;
    private readonly ITrustedProxySettings settings;

    public TrustedProxyTools(AgentGuard guard, ITrustedProxySettings settings)
    {
        this.guard = guard;
        this.settings = settings;
    }

    [McpServerTool(Name = "srv_trusted_proxies", ReadOnly = true), Description(
        "The forwarding proxies the control plane trusts: entries stored by an operator, entries from " +
        "startup configuration, and whether loopback and node addresses are trusted. Read-only.")]
    public async Task<TrustedProxiesSetting> GetTrustedProxiesAsync(CancellationToken cancellationToken = default)
    {
        // Even reading needs ManageCluster cluster-wide; a grant on a single site is not enough.
        await guard.RequireClusterAsync(Permission.ManageCluster, cancellationToken).ConfigureAwait(false);
        return await settings.GetAsync(cancellationToken).ConfigureAwait(false);
    }

    [McpServerTool(Name = "srv_trusted_proxies_set"), Description(
        "Replace the stored trusted-proxy list with these entries (single IPs or CIDR ranges, e.g. " +
        "'10.0.0.5' or '10.0.0.0/24'). The whole list is replaced, not merged; an empty list clears it. " +
        "A malformed entry refuses the whole change.")]
    public async Task<TrustedProxiesSetting> SetTrustedProxiesAsync(
        [Description("Every entry the list should hold afterwards.")] string[] entries,
        CancellationToken cancellationToken = default)
    {
        var principal = await guard.RequireClusterAsync(Permission.ManageCluster, cancellationToken).ConfigureAwait(false);
        var normalized = new List<string>();
        // A null array counts as empty and so clears the stored list; null or blank entries are
        // skipped.
        foreach (var entry in entries ?? [])
        {
            var trimmed = entry?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            // Each entry is stored in the parser's canonical text, so two spellings of one address
            // compare equal in the de-duplication below.
            string form = IPNetwork.TryParse(trimmed, out var network) ? network.ToString()
                : IPAddress.TryParse(trimmed, out var address) ? address.ToString()
                : throw new McpException($"'{trimmed}' is neither an IP address nor a CIDR range. Nothing was changed.");
            // Ordinal de-duplication keeps the first occurrence and the caller's order.
            if (!normalized.Contains(form, StringComparer.Ordinal))
            {
                normalized.Add(form);
            }
        }

        var change = await settings.SetAsync(normalized, cancellationToken).ConfigureAwait(false);
        // Audited only after SetAsync returns; if it throws, no row is written. The detail records
        // both the old and the new stored list.
        await guard.AuditAsync(principal, "cluster.trusted-proxies.set", null, null,
            JsonSerializer.Serialize(new { via = "mcp", old = change.Old, @new = change.Current.Stored }), true,
            cancellationToken).ConfigureAwait(false);
        return change.Current;
    }
}
