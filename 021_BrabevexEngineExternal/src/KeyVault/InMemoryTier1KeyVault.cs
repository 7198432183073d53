/*
 * Keeps tier 1 keys in a thread-safe dictionary keyed by key id, with write-once registration and
 * defensive copies in both directions.
 */
using System.Collections.Concurrent;

namespace Brabevex.Engine.External.KeyVault;

/// <summary>
/// In-process implementation of <see cref="ITier1KeyVault"/>.
/// Keys are stored verbatim (32-byte AES-256-GCM DEKs).
/// </summary>
public sealed class InMemoryTier1KeyVault : ITier1KeyVault
{
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    public Task RegisterAsync(string keyId, byte[] keyBytes, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentNullException.ThrowIfNull(keyBytes);
        if (keyBytes.Length != 32)
            throw new ArgumentException("Tier 1 keys are 32-byte AES-256-GCM keys.", nameof(keyBytes));

        // Cloning on the way in means a caller that later overwrites its array cannot change the
        // stored key.
        var copy = (byte[])keyBytes.Clone();
        var stored = _keys.GetOrAdd(keyId, copy);
        // Reference equality tells whether this call's copy was the one inserted. If it was not,
        // identical existing bytes make the call an idempotent no-op and different bytes throw. Of
        // two racing registrations with different bytes, one wins and the other fails.
        if (!ReferenceEquals(stored, copy) && !stored.AsSpan().SequenceEqual(keyBytes))
            throw new InvalidOperationException($"Key '{keyId}' is already registered with different key material.");
        return Task.CompletedTask;
    }

    public Task<byte[]?> TryGetAsync(string keyId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(keyId))
            return Task.FromResult<byte[]?>(null);

        // Returning a clone keeps callers from altering the stored key through the array they
        // receive.
        return Task.FromResult(
            _keys.TryGetValue(keyId, out var bytes)
                ? (byte[])bytes.Clone()
                : null);
    }
}
