using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.Snapshot;

// Storage seam for snapshot ciphertext. Kept here, not in the
// NetCode project, because Snapshot/* ciphertext lives off-tablet
// by definition.

public interface IBlobBackend
{
    // Uploads bytes under the given blob name. Returns the URI the
    // backend will respond to on subsequent TryDownloadAsync calls.
    Task<string> UploadAsync(string name, byte[] bytes, CancellationToken ct = default);

    // Downloads bytes by name. Returns null when the object genuinely
    // doesn't exist — the restore path treats null as "no cloud copy
    // on this account yet", distinct from a real backend failure
    // (which propagates).
    Task<byte[]> TryDownloadAsync(string name, CancellationToken ct = default);
}
