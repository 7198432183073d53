using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Config;

/// <summary>
/// Dev / single-node snapshot source: <c>node.json</c> from the state directory
/// (design.md §12.3).
/// </summary>
public sealed class FileSnapshotSource(string path, ILogger<FileSnapshotSource> logger) : ISnapshotSource
{
    /// <summary>
    /// Starting at MinValue means the first fetch always reads the file.
    /// </summary>
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;

    public async Task<ConfigSnapshot?> FetchAsync(long knownVersion, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var lastWrite = File.GetLastWriteTimeUtc(path);
        // A file replaced by one with an older or equal timestamp is not reread.
        if (lastWrite <= _lastWrite)
        {
            return null; // unchanged since last successful read
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var snapshot = await JsonSerializer
                .DeserializeAsync(stream, SrvJsonContext.Default.ConfigSnapshot, cancellationToken)
                .ConfigureAwait(false);
            // Because this is stamped only after parsing, a file that fails to parse is reread and
            // reported on every fetch until it is fixed or replaced.
            _lastWrite = lastWrite; // only stamped once it parsed

            // A file holding only null is stamped too, so it is not retried until it changes.
            // Below, a file at version 3 when the caller knows 7 is returned as version 8.
            if (snapshot is null)
            {
                return null;
            }

            // Bump the version only when handing back a fresh snapshot, and only to just
            // past the caller's clock — a lower version is rejected as stale, but one huge
            // version would wedge every later snapshot behind it.
            return snapshot.Version > knownVersion
                ? snapshot
                : snapshot with { Version = knownVersion + 1 };
        }
        catch (JsonException exception)
        {
            // A bad hand edit must not take a healthy node down with it.
            logger.LogError("Ignoring {Path}: {Problem}", path, Explain(exception));
            return null;
        }
    }

    /// <summary>
    /// Turns JSON's terse errors into a sentence an operator can act on.
    /// </summary>
    /// <remarks>
    /// Source generation reports unknown properties but stays silent about required ones — a
    /// file that omits <c>version</c> and <c>fingerprint</c> fails with no explanation at
    /// all, which is what this is here to fix.
    /// </remarks>
    private static string Explain(JsonException exception)
    {
        // missing-required is a schema mismatch in the file, not a syntax error.
        if (exception.Message.Contains("missing required properties", StringComparison.Ordinal) ||
            exception.Message.Contains("JsonRequiredPropertiesMissing", StringComparison.Ordinal))
        {
            // Strips the resource key so the operator sees only the readable part of the message.
            var detail = exception.Message
                .Replace("JsonRequiredPropertiesMissing, ", string.Empty, StringComparison.Ordinal)
                .Trim();
            return "the file is valid JSON but does not match the configuration schema — " + detail;
        }

        long? line = exception.LineNumber;
        if (line is long zeroBased)
        {
            return $"invalid JSON at line {zeroBased + 1}, position {exception.BytePositionInLine.GetValueOrDefault()}: {exception.Message}";
        }

        // No position is available, so only the message is given.
        return "invalid JSON: " + exception.Message;
    }
}
