using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.KeyVault;

/// <summary>
/// Write-once envelope-key custodian for the Tier 1 lane.
/// Cosmos holds only sealed envelopes; whoever holds the envelope
/// key can unseal the whole collaborative layer, and a Cosmos exfil
/// must not imply that. <see cref="RegisterAsync"/> is write-once:
/// the first registration for a name wins, so concurrent
/// first-writers cannot race last-writer-wins and no one can
/// overwrite the key and strand every sealed row.
/// </summary>
public interface ITier1KeyVault
{
    /// <summary>
    /// Registers the envelope key under the given secret name.
    /// Write-once: a name that already holds a different value
    /// is not overwritten.
    /// </summary>
    Task RegisterAsync(string keyId, byte[] keyBytes, CancellationToken ct = default);

    /// <summary>
    /// Fetches the raw bytes for the given key id. Returns null when
    /// the key is absent.
    /// </summary>
    Task<byte[]> TryGetAsync(string keyId, CancellationToken ct = default);
}
