/*
 * Gets a client key for a host, minting a new one only when needed. GetAsync lets one caller in at
 * a time, returns the cached key from HostOrcCredentials while it is fresh and belongs to the same
 * host id, and otherwise trades the host secret for a new key. A new key is written to the static
 * settings and the shared credentials before it is returned.
 */
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;

namespace Zaltaria.Host.Orc;

public sealed class HostClientKeyMint
{
    /// <summary>
    /// A key is reused for 25 minutes after it is issued.
    /// </summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromMinutes(25);

    private readonly HostOrcCredentials _credentials;
    private readonly AuthClientFactory _auth;
    private readonly SemaphoreSlim _gate;

    public HostClientKeyMint(HostOrcCredentials credentials, AuthClientFactory auth)
    {
        _credentials = credentials;
        _auth = auth;
        // A single slot makes concurrent callers queue; once the first caller has minted a key,
        // the others find it cached and reuse it instead of minting again.
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<string> GetAsync(string hostId, string hostSecret, CancellationToken ct, bool force = false)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // For example, a key issued 10 minutes ago for the same host id is returned, while one
            // issued 30 minutes ago, or one issued for another host, is replaced; force skips the
            // cache.
            if (!force
                && _credentials.IsFresh(RefreshAfter)
                && string.Equals(_credentials.HostId, hostId, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(_credentials.ClientKey))
            {
                return _credentials.ClientKey!;
            }

            // An empty secret fails before any network call is made.
            if (string.IsNullOrWhiteSpace(hostSecret))
                throw new InvalidOperationException("host_client_key_empty");

            var auth = _auth.Create();
            var response = await auth.CreateClientKeyAsync(
                new CreateClientKeyRequest { SecretKey = hostSecret },
                cancellationToken: ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(response.ClientKey))
                throw new InvalidOperationException("host_client_key_empty");

            ElvitiaStaticSettings.ClientKey = response.ClientKey;
            _credentials.Set(hostId, response.ClientKey);
            return response.ClientKey;
        }
        finally
        {
            // Releasing in finally keeps the gate usable after a failed or cancelled mint.
            _gate.Release();
        }
    }
}
