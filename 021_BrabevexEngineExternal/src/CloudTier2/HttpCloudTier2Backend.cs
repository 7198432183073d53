using System.Net;
using System.Net.Http.Json;
using Brabevex.Shared.Dto;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// The Tier 2C blob backend the clients use. They never talk to Azure storage directly; the
/// server holds the storage credential. The server also checks the client's bearer token, so the
/// <see cref="HttpClient"/> the app injects should have
/// <see cref="BrabevexHttpAuth.SetBearerToken"/> applied.
/// </summary>
public sealed class HttpCloudTier2Backend : ICloudTier2Backend
{
    private readonly HttpClient _http;

    public HttpCloudTier2Backend(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    public async Task<Tier2BlobRead?> ReadAsync(string accountId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        // The URL carries no account id; the server picks the account from the bearer token, so
        // accountId is only validated here.
        using var response = await _http
            .GetAsync("/api/brain/tier2c", ct)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;                                // no blob yet — first sync
        }

        response.EnsureSuccessStatusCode();

        var payload = await response
            .Content
            .ReadFromJsonAsync<Tier2BlobResponse>(ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty Tier-2C read.");

        // A 200 whose body says Exists=false, or lacks bytes or ETag, is treated like a 404: no
        // blob yet.
        if (!payload.Exists || payload.BytesBase64 is null || payload.ETag is null)
        {
            return null;
        }

        return new Tier2BlobRead(Convert.FromBase64String(payload.BytesBase64), payload.ETag);
    }

    public async Task<string> WriteAsync(
        string accountId,
        byte[] bytes,
        string? ifMatch,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(bytes);

        // ifMatch travels in the JSON body, not as an HTTP header, and null asks for a first-time
        // create.
        var body = new Tier2BlobWriteRequest(Convert.ToBase64String(bytes), ifMatch);
        using var response = await _http
            .PutAsJsonAsync("/api/brain/tier2c", body, ct)
            .ConfigureAwait(false);

        // Only 412 maps to a conflict; any other failure status, including 409, throws
        // HttpRequestException.
        if (response.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            // Another writer won. Surface it so this device pulls, merges, re-uploads.
            throw new Tier2ConcurrencyException(accountId, ifMatch!);
        }

        response.EnsureSuccessStatusCode();

        var payload = await response
            .Content
            .ReadFromJsonAsync<Tier2BlobWriteResponse>(ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty Tier-2C write.");

        // The server's returned ETag becomes the caller's ifMatch for the next write.
        return payload.ETag;
    }
}
