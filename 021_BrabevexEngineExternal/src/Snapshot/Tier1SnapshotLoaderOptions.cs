using Brabevex.Engine.External.KeyVault;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Configures <see cref="Tier1SnapshotLoader"/>. Production path is
/// <c>BlobBackend</c> (Azure Blob SDK) + the cloud's <c>/api/tier1/key</c>
/// endpoint for the snapshot key. <c>KeyVault</c> is the fallback for
/// clients pointed at a backend where the cloud endpoint isn't exposed.
/// HTTP GET on blob URI is the last-resort fallback (used by file:// dev DBs).
/// </summary>
public sealed class Tier1SnapshotLoaderOptions
{
    /// <summary>Path on the API to call for the active manifest.</summary>
    public string ManifestPath { get; set; } = "/api/tier1/manifest";

    /// <summary>Path prefix for the key endpoint. Loader appends <c>/{keyId}</c>.</summary>
    public string KeyPath { get; set; } = "/api/tier1/key";

    /// <summary>Optional bearer token attached to all requests. Used by the
    /// HTTP-fallback path when the backend serves snapshots through a
    /// token-gated SAS proxy.</summary>
    public string? BearerToken { get; set; }

    /// <summary>
    /// Optional direct Key Vault client. Used only when the API doesn't expose
    /// the <c>/api/tier1/key</c> endpoint — the fallback path is then talking
    /// to Key Vault with whatever credentials the caller already configured
    /// (managed identity in the cloud host, developer token on a desktop).
    /// </summary>
    public ITier1KeyVault? KeyVault { get; set; }

    /// <summary>
    /// Optional Azure Blob SDK backend. When set, the loader downloads
    /// snapshot blobs via this backend. Falls through to the manifest's
    /// raw <c>BlobUri</c> via HTTP GET when null or when the blob isn't
    /// found — fallback for clients pointed at odd backends or file://
    /// scratch DBs.
    /// </summary>
    public IBlobBackend? BlobBackend { get; set; }
}
