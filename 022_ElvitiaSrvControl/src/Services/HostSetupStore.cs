using System.Collections.Generic;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Persists the deployment wizard's host setups in cluster state and merges them with enrolled nodes.
/// </summary>
internal static class HostSetupStore
{
    /// <summary>
    /// Reads the saved host setups from cluster state.
    /// </summary>
    public static async Task<IReadOnlyList<HostSetup>> ListAsync(ISrvStore store, CancellationToken cancellationToken)
    {
        // A missing key, a blank value or the JSON literal null all yield an empty list. Malformed
        // JSON throws instead of returning empty.
        var json = await store.Cluster.GetValueAsync("cluster.host-setups", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<HostSetup>();
        }

        return JsonSerializer.Deserialize(json, SrvJsonContext.Default.IReadOnlyListHostSetup) ?? Array.Empty<HostSetup>();
    }

    /// <summary>
    /// Replaces the saved host setups.
    /// </summary>
    public static Task SaveAsync(ISrvStore store, IReadOnlyList<HostSetup> hosts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        return store.Cluster.SetValueAsync(
            "cluster.host-setups",
            JsonSerializer.Serialize(hosts, SrvJsonContext.Default.IReadOnlyListHostSetup),
            cancellationToken);
    }

    /// <summary>
    /// Combines saved host setups with enrolled nodes, giving wizard metadata precedence over enrollment defaults.
    /// </summary>
    public static IReadOnlyList<HostSetup> MergeWithEnrollments(
        IReadOnlyList<HostSetup> stored,
        IReadOnlyList<NodeEnrollment> enrollments)
    {
        // Ids are compared ordinally, so "Lead" and "lead" are separate hosts. Setups with a blank
        // Id are dropped, and a later duplicate Id replaces an earlier one.
        var byId = new Dictionary<string, HostSetup>(StringComparer.Ordinal);
        foreach (var setup in stored)
        {
            if (!string.IsNullOrWhiteSpace(setup.Id))
            {
                byId[setup.Id] = setup;
            }
        }

        // A lead entry always exists, even before the wizard has saved anything.
        if (!byId.ContainsKey("lead"))
        {
            byId["lead"] = new HostSetup { Id = "lead", Role = "Lead" };
        }

        foreach (var enrollment in enrollments)
        {
            // Stored setups win. An enrollment only adds a default Node entry when no setup with
            // its Id exists.
            if (!byId.ContainsKey(enrollment.Id))
            {
                byId[enrollment.Id] = new HostSetup
                {
                    Id = enrollment.Id,
                    Role = "Node",
                    Name = enrollment.Name,
                    AdvertiseUrl = enrollment.Endpoint.ToString()
                };
            }
        }

        return [.. byId.Values];
    }
}
