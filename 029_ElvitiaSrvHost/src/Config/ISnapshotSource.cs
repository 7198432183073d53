using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Host.Config;

/// <summary>Where configuration comes from: a lead, a control plane, or the local sites.json.</summary>
public interface ISnapshotSource
{
    /// <summary>A snapshot newer than <paramref name="knownVersion"/>, or null when there is none.</summary>
    Task<ConfigSnapshot?> FetchAsync(long knownVersion, CancellationToken cancellationToken);
}
