using System.Net.Http.Headers;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Small helper the clients use to attach their bearer token to the <see cref="HttpClient"/>
/// before constructing <see cref="HttpCloudTier2Backend"/> / <see cref="HttpCloudTier2KeyProvider"/>.
///
/// <para>Call this once after the user signs in (or on token refresh); subsequent client
/// requests inherit the header. Pass <see langword="null"/>/empty to clear (sign-out).</para>
/// </summary>
public static class BrabevexHttpAuth
{
    public static void SetBearerToken(HttpClient http, string? token)
    {
        ArgumentNullException.ThrowIfNull(http);
        // Whitespace-only tokens clear the header as well, the same as null or empty.
        http.DefaultRequestHeaders.Authorization =
            string.IsNullOrWhiteSpace(token)
                ? null
                : new AuthenticationHeaderValue("Bearer", token);
    }
}
