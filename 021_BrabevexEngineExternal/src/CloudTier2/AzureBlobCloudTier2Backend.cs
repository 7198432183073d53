using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Azure Blob backend for Tier 2C: one blob <c>{accountId}.tier2c</c> per account, read as
/// <c>(bytes, ETag)</c>.
///
/// <para>The writer uses <c>If-Match</c> when it holds an ETag and <c>If-None-Match: *</c>
/// otherwise, so a concurrent writer surfaces as <see cref="Tier2ConcurrencyException"/>.</para>
///
/// <para>This backend wraps an already-opened <see cref="BlobContainerClient"/>
/// rather than re-reading configuration so a host can reuse one client across
/// several kinds of traffic.</para>
///
/// <para><b>Lifetime:</b> the container is <i>not</i> ensured at construction
/// (a constructor cannot await) — the first read or write that lands here calls
/// <see cref="BlobContainerClient.CreateIfNotExistsAsync"/> via the
/// <c>_containerEnsured</c> guard. A 404 from <see cref="ReadAsync"/> sentinels
/// "no current blob" and returns <see langword="null"/>.</para>
/// </summary>
public sealed class AzureBlobCloudTier2Backend(BlobContainerClient container) : ICloudTier2Backend
{
    /// <summary>
    /// Throwing in the field initializer rejects a null container before any call, so every later
    /// method can use _container without checking it.
    /// </summary>
    private readonly BlobContainerClient _container = container
        ?? throw new ArgumentNullException(nameof(container));

    /// <summary>
    /// Not synchronized: two first calls racing may both call CreateIfNotExistsAsync, which is
    /// harmless because that call tolerates an existing container.
    /// </summary>
    private bool _containerEnsured;

    /// <summary>
    /// Convenience factory: accepts an account SAS URL <i>or</i> a connection string and opens
    /// the container for the given name. URLs carrying a container path
    /// (i.e. <c>.../container?sas</c>) open a fixed-container
    /// <see cref="BlobContainerClient(Uri, BlobClientOptions)"/>.
    /// </summary>
    public static AzureBlobCloudTier2Backend FromConfigurationValue(
        string connectionStringOrSasUrl,
        string containerName)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionStringOrSasUrl);
        ArgumentException.ThrowIfNullOrEmpty(containerName);

        // If the value is a URL, sniff the path; an account-only URL needs
        // the container name appended; otherwise treat as a connection
        // string.
        if (Uri.TryCreate(connectionStringOrSasUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            var trimmedPath = uri.AbsolutePath.Trim('/');
            var pathSegmentCount = trimmedPath.Length == 0
                ? 0
                : trimmedPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
            if (pathSegmentCount == 0)
            {
                // An account-level URL names no container, so containerName picks it from the
                // service client.
                var service = new BlobServiceClient(uri);
                return new AzureBlobCloudTier2Backend(service.GetBlobContainerClient(containerName));
            }

            // The URL already names the container, so containerName is ignored on this path.
            return new AzureBlobCloudTier2Backend(new BlobContainerClient(uri));
        }

        // Anything that is not an absolute http or https URL is passed to the SDK as a connection
        // string; a malformed value fails there.
        return new AzureBlobCloudTier2Backend(new BlobContainerClient(connectionStringOrSasUrl, containerName));
    }

    public async Task<Tier2BlobRead?> ReadAsync(string accountId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await EnsureContainerAsync(ct).ConfigureAwait(false);
        var client = _container.GetBlobClient(NameFor(accountId));
        try
        {
            var response = await client.DownloadContentAsync(ct).ConfigureAwait(false);
            // The ETag comes from the same download response as the bytes, so it names exactly the
            // version that was read and can be passed back as ifMatch.
            var etag = response.Value.Details.ETag.ToString();
            return new Tier2BlobRead(response.Value.Content.ToArray(), etag);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Only 404 maps to null; auth failures, throttling and other statuses still propagate
            // to the caller.
            return null;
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
        await EnsureContainerAsync(ct).ConfigureAwait(false);

        var client = _container.GetBlobClient(NameFor(accountId));
        var options = new BlobUploadOptions();
        if (ifMatch is not null)
        {
            options.Conditions = new BlobRequestConditions { IfMatch = new ETag(ifMatch) };
        }
        else
        {
            // First writer wins on the initial sync: the upload only succeeds
            // if no blob exists yet.
            options.Conditions = new BlobRequestConditions { IfNoneMatch = ETag.All };
        }

        // Disposed immediately after upload regardless of outcome.
        await using var stream = new MemoryStream(bytes);
        try
        {
            // The upload overwrites the blob only when the condition holds; its response ETag is
            // the new version for the next write.
            var result = await client.UploadAsync(stream, options, ct).ConfigureAwait(false);
            return result.Value.ETag.ToString();
        }
        catch (RequestFailedException ex) when (ex.Status == 412 || ex.Status == 409)
        {
            // 412 = PreconditionFailed (If-Match failed); 409 = blob already exists
            // (IfNoneMatch:* on an existing blob). Both raise
            // Tier2ConcurrencyException so callers see one signal.
            throw new Tier2ConcurrencyException(accountId, ifMatch!);
        }
    }

    /// <summary>
    /// Runs before every read and write; after the first success it costs only a field check.
    /// </summary>
    private async Task EnsureContainerAsync(CancellationToken ct)
    {
        if (_containerEnsured) return;
        await _container.CreateIfNotExistsAsync(cancellationToken: ct).ConfigureAwait(false);
        _containerEnsured = true;
    }

    /// <summary>
    /// accountId goes into the blob name unchanged, so different account ids map to different
    /// blobs.
    /// </summary>
    private static string NameFor(string accountId) => $"{accountId}.tier2c";
}
