namespace Elvitia.SDK.Interfaces.Tools;

/// <summary>
/// Makes authenticated API calls on the user's behalf.
/// </summary>
public interface ISecureApiService
{
    /// <summary>
    /// Executes an HTTP request with the required credential injected.
    /// </summary>
    Task<SecureApiResponse> CallAsync(SecureApiRequest request, CancellationToken ct = default);
}
