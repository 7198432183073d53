using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Config;

/// <summary>
/// The last config snapshot a node successfully applied, persisted in its state
/// directory (design.md §5.4 "Cache the last good snapshot").
/// </summary>
/// <remarks>
/// This, not <c>node.json</c>, is the node's runtime source of truth once a
/// control plane has been heard from — it carries the fingerprints and hashes
/// that <c>node.json</c> omits, and it survives restarts, so an unreachable
/// control plane no longer means unserved bundles.
/// </remarks>
public sealed class SnapshotCache(string path, ILogger<SnapshotCache> logger)
{
    /// <summary>Returns the cached snapshot, or null if none exists or it cannot be read.</summary>
    public async Task<ConfigSnapshot?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            // A missing cache is treated like an unreadable one: the node starts with no snapshot.
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer
                .DeserializeAsync(stream, SrvJsonContext.Default.ConfigSnapshot, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            logger.LogWarning(exception, "Cached configuration at {Path} could not be read; starting empty.", path);
            return null;
        }
    }

    /// <summary>
    /// Persists a snapshot. Written to a sibling temp file and moved into place,
    /// so a crash mid-write never leaves a torn file behind.
    /// </summary>
    public async Task WriteAsync(ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // The temp file sits beside the target so the move stays within one directory.
            var temporary = path + ".tmp";
            // File.Create truncates any temp file left behind by an earlier crash.
            await using (var stream = File.Create(temporary))
            {
                await JsonSerializer
                    .SerializeAsync(stream, snapshot, SrvJsonContext.Default.ConfigSnapshot, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Until this move, the previous cache is untouched. A failure anywhere above leaves
            // the old snapshot readable.
            File.Move(temporary, path, overwrite: true);
        }
        catch (IOException exception)
        {
            // A failed write is only logged. The node keeps running on the snapshot it already
            // applied.
            logger.LogWarning(exception, "Could not cache configuration to {Path}.", path);
        }
    }
}
