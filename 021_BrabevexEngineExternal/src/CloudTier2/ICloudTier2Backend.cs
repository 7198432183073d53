using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Opaque I/O for the Tier 2 cloud backup blob. The caller owns the
/// whole protocol above this: encrypt/decrypt under the account's key
/// and the merge rule. The seam only moves bytes, so the same merge
/// logic runs regardless of where the blob lives.
/// </summary>
public interface ICloudTier2Backend
{
    /// <summary>
    /// Reads the account's blob. Returns the bytes (empty array when
    /// no blob exists yet) and the concurrency token to hand back to
    /// <see cref="WriteAsync"/>.
    /// </summary>
    Task<Tier2BlobRead> ReadAsync(string accountId, CancellationToken ct = default);

    /// <summary>
    /// Writes the blob, conditional on the token from the last read
    /// (null = create-only). Returns the new token.
    /// </summary>
    Task<string> WriteAsync(string accountId, byte[] bytes, string ifMatch,
                            CancellationToken ct = default);
}
