namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Conventions shared by the publisher (writable side) and the runtime
/// loader (read side). Kept here so both sides agree without re-encoding
/// strings.
/// </summary>
public static class Tier1SnapshotPaths
{
    /// <summary>Blob path (relative to container) for snapshot bytes at
    /// <paramref name="version"/>.</summary>
    public static string BlobNameForVersion(string version)
        => $"snapshots/{version}.tlosx";
}
