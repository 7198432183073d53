/*
 * Extension methods that repair deserialized control-channel messages by returning a `with` copy
 * in which null collections become empty ones and missing nested objects get fixed fallbacks. Each
 * method first throws ArgumentNullException on a null receiver. Members that are already non-null
 * pass through unchanged. Calling WithDefaults right after deserializing lets later code enumerate
 * these members without null checks. ClusterSetup also hands its Settings on to
 * SnapshotDefaults.WithDefaults, so settings normalization continues in that class.
 */
using System.Collections.Generic;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Null-defaulting for the control-channel envelopes at the WIRE BOUNDARY —
/// a wire that omits empty collections (Web-camel defaults emit nothing for
/// them) deserializes to null. <c>WithDefaults</c> gives every deserialize
/// site one idiom to restore empty collections.
/// </summary>
public static class ControlDefaults
{
    /// <summary>
    /// No collection is filled here; a non-positive HeartbeatInterval is replaced with 2 seconds,
    /// so zero or -1s becomes 2s while 500ms is kept. The record's initializer covers an omitted
    /// field, but an explicit zero sent on the wire would otherwise pass through.
    /// </summary>
    public static NodeJoinResponse WithDefaults(this NodeJoinResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return response with
        {
            // A zero/absent interval must never reach the heartbeat timer.
            HeartbeatInterval = response.HeartbeatInterval > TimeSpan.Zero
                ? response.HeartbeatInterval
                : TimeSpan.FromSeconds(2),
        };
    }

    public static NodeHeartbeatResponse WithDefaults(this NodeHeartbeatResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return response with { Commands = response.Commands ?? [] };
    }

    public static NodeHeartbeat WithDefaults(this NodeHeartbeat heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        return heartbeat with { Sites = heartbeat.Sites ?? [] };
    }

    public static NodeRosterResponse WithDefaults(this NodeRosterResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A fresh dictionary compares keys ordinally, so "a" and "A" are distinct aliases; a
        // non-null incoming dictionary keeps whatever comparer it was built with.
        return response with { Aliases = response.Aliases ?? new Dictionary<string, int>(StringComparer.Ordinal) };
    }

    public static Elvitia.Srv.Abstractions.Nodes.NodeDescriptor WithDefaults(this Elvitia.Srv.Abstractions.Nodes.NodeDescriptor node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A descriptor missing both values reads as NodeCapacity.Unknown and NodeLoad.Idle instead
        // of null.
        return node with
        {
            Capacity = node.Capacity ?? NodeCapacity.Unknown,
            Load = node.Load ?? NodeLoad.Idle,
            StaleSites = node.StaleSites ?? [],
        };
    }

    public static AnalyticsResponse WithDefaults(this AnalyticsResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return response with { Buckets = response.Buckets ?? [] };
    }

    public static Principal WithDefaults(this Principal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        // Same ordinal-keyed fallback as the roster aliases, here for per-site permissions.
        return principal with { SitePermissions = principal.SitePermissions ?? new Dictionary<string, Permission>(StringComparer.Ordinal) };
    }

    public static ManagedDomain WithDefaults(this ManagedDomain domain)
    {
        ArgumentNullException.ThrowIfNull(domain);
        return domain with { Nameservers = domain.Nameservers ?? [] };
    }

    public static ProviderCredentialsResponse WithDefaults(this ProviderCredentialsResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return response with { Keys = response.Keys ?? [] };
    }

    public static AvailableUpdate WithDefaults(this AvailableUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        return update with { Assets = update.Assets ?? [] };
    }

    public static ClusterSetup WithDefaults(this ClusterSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // Absent settings become ClusterSettings.Default; supplied or defaulted, they then go
        // through SnapshotDefaults.WithDefaults, so nested settings get their own defaults too.
        return setup with
        {
            Settings = SnapshotDefaults.WithDefaults(setup.Settings ?? ClusterSettings.Default),
            Hosts = setup.Hosts ?? [],
        };
    }

    public static ClusterDebug WithDefaults(this ClusterDebug debug)
    {
        ArgumentNullException.ThrowIfNull(debug);
        // Each list is defaulted independently: a debug payload with Nodes but no Enrollments
        // keeps its Nodes and gains an empty Enrollments.
        return debug with
        {
            Enrollments = debug.Enrollments ?? [],
            Nodes = debug.Nodes ?? [],
            ApprovedEnrollmentIds = debug.ApprovedEnrollmentIds ?? [],
        };
    }

    public static NodeReportReceipt WithDefaults(this NodeReportReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return receipt with { Names = receipt.Names ?? [] };
    }

    public static SiteLogIngestRequest WithDefaults(this SiteLogIngestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An omitted Entries list arrives as zero entries.
        return request with { Entries = request.Entries ?? [] };
    }
}
