using System.Security.Cryptography;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// File-system <see cref="ICloudTier2Backend"/> for tests without network access. Reads and writes
/// the encrypted blobs as opaque bytes — it never holds the per-account key. Same interface as the
/// Azure backend. The ETag is the SHA-256 of the blob bytes. Concurrency is an in-process
/// <see cref="SemaphoreSlim"/>.
/// </summary>
public sealed class LocalFileCloudTier2Backend : ICloudTier2Backend
{
    private readonly string _root;
    /// <summary>
    /// The gate serializes this instance only; separate instances or processes sharing _root are
    /// not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalFileCloudTier2Backend(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
        Directory.CreateDirectory(root);
    }

    public async Task<Tier2BlobRead?> ReadAsync(string accountId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var path = PathFor(accountId);
        // Checked outside the gate, so a concurrent write can create the file right after this
        // returns null.
        if (!File.Exists(path))
        {
            return null;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            return new Tier2BlobRead(bytes, EtagFor(bytes));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string> WriteAsync(
        string accountId,
        byte[] bytes,
        string? ifMatch,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(bytes);
        var path = PathFor(accountId);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With ifMatch null the write only creates; an existing file is a conflict, as in the
            // Azure backend.
            if (ifMatch is null)
            {
                if (File.Exists(path))
                {
                    throw new Tier2ConcurrencyException(accountId, ifMatch);
                }
            }
            else
            {
                if (!File.Exists(path))
                {
                    throw new Tier2ConcurrencyException(accountId, ifMatch);
                }

                var onDisk = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                // ETags are lowercase hex SHA-256, so identical bytes always give the same ETag
                // and a rewrite of identical content keeps its ETag.
                if (EtagFor(onDisk) != ifMatch)
                {
                    throw new Tier2ConcurrencyException(accountId, ifMatch);
                }
            }

            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return EtagFor(bytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replacing separators and ".." keeps the file inside _root; distinct ids such as "a/b" and
    /// "a_b" map to the same file.
    /// </summary>
    private string PathFor(string accountId) =>
        Path.Combine(_root, accountId.Replace('/', '_').Replace('\\', '_').Replace("..", "_") + ".tier2c");

    private static string EtagFor(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
