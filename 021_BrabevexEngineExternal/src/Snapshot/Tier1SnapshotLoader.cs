using System.Net.Http.Json;
using System.Security.Cryptography;
using Brabevex.Engine.External.KeyVault;
using Brabevex.Engine.Persist;
using Brabevex.Engine.Substrate;
using Brabevex.Shared.Dto;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Client-side Tier-1 loader. Reads the manifest off <c>/api/tier1/manifest</c>,
/// downloads the blob, fetches the key (API key endpoint or Key Vault
/// fallback), decrypts, and hands back an <see cref="ITier1Reader"/> the engine
/// can plug in.
///
/// <para>The loader is async and idempotent; trigger from app boot or admin
/// refresh. The returned reader replaces the previous one atomically — callers
/// hold the new reference going forward.</para>
/// </summary>
public sealed class Tier1SnapshotLoader
{
    private readonly HttpClient _http;
    private readonly Tier1SnapshotLoaderOptions _options;
    /// <summary>
    /// Replaced by whole-reference assignment only, so readers of Current see either the old or the
    /// new reader, never a partial one.
    /// </summary>
    private ITier1Reader _cached = ITier1Reader.Empty;

    public Tier1SnapshotLoader(
        HttpClient http,
        Tier1SnapshotLoaderOptions options)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        _http = http;
        _options = options;
    }

    /// <summary>The most-recently-loaded Tier-1 reader. Starts empty until
    /// <see cref="RefreshAsync"/> completes once.</summary>
    public ITier1Reader Current => _cached;

    /// <summary>
    /// Re-reads the manifest. If the version hasn't changed, returns the cached
    /// reader without a download. Otherwise downloads, verifies the hash,
    /// decrypts, and swaps in a new reader. Returns the active snapshot version.
    /// </summary>
    public async Task<string> RefreshAsync(CancellationToken ct = default)
    {
        Tier1ManifestResponse? manifest =
            await _http.GetFromJsonAsync<Tier1ManifestResponse>(_options.ManifestPath, ct)
                .ConfigureAwait(false);

        // Truly empty: nothing has been published yet. Empty reader + "empty" version.
        if (manifest is null || string.IsNullOrEmpty(manifest.BlobUri) || manifest.Version == "empty")
        {
            _cached = ITier1Reader.Empty;
            return _cached.SnapshotVersion;
        }

        // No-op fast path: same version already cached.
        if (manifest.Version == _cached.SnapshotVersion)
            return _cached.SnapshotVersion;

        byte[] encrypted = await DownloadBlobAsync(manifest, ct).ConfigureAwait(false);

        // SHA-256 of the encrypted bytes must match the manifest — catches a
        // tampered or partially-cached blob before we attempt to decrypt.
        string actualHash = Convert.ToHexStringLower(SHA256.HashData(encrypted));
        // Case-insensitive, so a manifest hash in upper-case hex still matches the lower-case
        // computed value.
        if (!actualHash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new Tier1SnapshotIntegrityException(
                $"Snapshot {manifest.Version} SHA-256 mismatch " +
                $"(expected {manifest.Sha256}, got {actualHash}).");

        byte[]? key = await FetchKeyAsync(manifest.KeyId, ct).ConfigureAwait(false);
        // No key from either source is not an error: the loader drops to the empty reader instead
        // of throwing.
        if (key is null)
        {
            _cached = ITier1Reader.Empty;
            return _cached.SnapshotVersion;
        }

        // Throws on a tag mismatch, which leaves the previously cached reader in place.
        byte[] plaintext = Tier1SnapshotCrypto.Decrypt(encrypted, key);
        using var stream = new MemoryStream(plaintext);

        Brabevex.Engine.Persist.Snapshot snapshot = BinarySnapshot.Read(stream);
        _cached = new Tier1SnapshotReader(
            manifest.Version, snapshot.Vocab,
            snapshot.Entities, snapshot.Articles,
            snapshot.Grammar, snapshot.Ngrams);

        return _cached.SnapshotVersion;
    }

    private async Task<byte[]> DownloadBlobAsync(Tier1ManifestResponse manifest,
        CancellationToken ct)
    {
        // The SDK path uses the name derived from the version, not the manifest URI, so both must
        // follow the publisher's naming.
        string blobName = Tier1SnapshotPaths.BlobNameForVersion(manifest.Version);

        // Preferred path: SDK call via the IBlobBackend.
        if (_options.BlobBackend is { } backend)
        {
            byte[]? b = await backend.TryDownloadAsync(blobName, ct).ConfigureAwait(false);
            // A null result (blob not found) falls through to the URI path rather than failing.
            if (b is not null) return b;
        }

        // Fallback: HTTP GET on manifest.BlobUri. Works for public blobs and
        // file:// scratch-DB URIs. Bearer is attached for token-gated SAS proxies.
        string uri = manifest.BlobUri;
        // file URIs are read straight from disk; the bearer token is not involved there.
        if (Uri.TryCreate(uri, UriKind.Absolute, out Uri? u) && u.Scheme == "file")
            return await File.ReadAllBytesAsync(u.LocalPath, ct).ConfigureAwait(false);

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrEmpty(_options.BearerToken))
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", _options.BearerToken);

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Key fetch is a two-step: hit /api/tier1/key/{keyId} on the cloud's API;
    /// if that endpoint doesn't return a key, fall through to a direct Key Vault
    /// read using whatever client we were configured with.
    /// </summary>
    private async Task<byte[]?> FetchKeyAsync(string keyId, CancellationToken ct)
    {
        // The key id is escaped so characters such as '/' cannot change the request path.
        string escaped = _options.KeyPath.TrimEnd('/') + "/" + Uri.EscapeDataString(keyId);

        using var req = new HttpRequestMessage(HttpMethod.Get, escaped);
        if (!string.IsNullOrEmpty(_options.BearerToken))
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", _options.BearerToken);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Any non-success status, including 404, falls through to Key Vault instead of throwing.
        if (resp.IsSuccessStatusCode)
        {
            var dto = await resp.Content.ReadFromJsonAsync<Tier1KeyResponse>(ct).ConfigureAwait(false);
            if (dto is not null && !string.IsNullOrEmpty(dto.KeyBase64))
                return Convert.FromBase64String(dto.KeyBase64);
        }

        // No key from the endpoint. Fall through to direct Key Vault read
        // when the caller supplied a Key Vault client.
        if (_options.KeyVault is not null)
            return await _options.KeyVault.TryGetAsync(keyId, ct).ConfigureAwait(false);

        return null;
    }
}
