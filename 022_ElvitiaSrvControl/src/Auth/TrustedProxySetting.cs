using System.Net;
using System.Text.Json;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// The operator's trusted-proxy list as stored in the cluster store: normalised CIDR networks
/// (a bare address becomes a /32 or /128), held as a JSON array under one key.
/// </summary>
public static class TrustedProxySetting
{
    public const string Key = "cluster.trusted-proxies";

    public static async Task<IReadOnlyList<string>> LoadAsync(IClusterStore cluster, CancellationToken cancellationToken)
    {
        var json = await cluster.GetValueAsync(Key, cancellationToken).ConfigureAwait(false);
        // A missing or blank value means no proxy is trusted, so an unset cluster starts with an
        // empty list.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // A stored JSON null deserialises to null, which also becomes the empty list.
            return JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable JSON yields an empty list instead of an error reaching the caller.
            return [];
        }
    }

    public static Task SaveAsync(IClusterStore cluster, IReadOnlyList<string> normalized, CancellationToken cancellationToken) =>
        cluster.SetValueAsync(Key, JsonSerializer.Serialize(normalized), cancellationToken);

    /// <summary>Normalises every entry; the first malformed one refuses the whole list. Duplicates are dropped.</summary>
    public static bool TryNormalize(IReadOnlyList<string>? entries, out IReadOnlyList<string> normalized, out string? refusal)
    {
        var list = new List<string>();
        foreach (var entry in entries ?? [])
        {
            // Blank entries are skipped here, although TryNormalizeOne on its own refuses them.
            if (string.IsNullOrWhiteSpace(entry)) continue;
            if (!TryNormalizeOne(entry, out var one, out refusal))
            {
                normalized = [];
                return false;
            }
            if (!list.Contains(one, StringComparer.Ordinal)) list.Add(one);
        }
        normalized = list;
        refusal = null;
        return true;
    }

    public static bool TryNormalizeOne(string? entry, out string normalized, out string? refusal)
    {
        normalized = "";
        var trimmed = entry?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            refusal = "An empty entry is not a proxy address.";
            return false;
        }
        if (!trimmed.Contains('/') && IPAddress.TryParse(trimmed, out var address))
        {
            trimmed = $"{address}/{(address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128)}";
        }
        if (!IPNetwork.TryParse(trimmed, out var network))
        {
            refusal = $"'{entry}' is not an IP address or a CIDR network (with no host bits set).";
            return false;
        }
        normalized = network.ToString();
        refusal = null;
        return true;
    }
}
