using Azure.Identity;
using Azure.Security.KeyVault.Secrets;

namespace Brabevex.Engine.External.KeyVault;

/// <summary>
/// Azure Key Vault implementation of <see cref="ITier1KeyVault"/>.
/// Keys are 32-byte AES-256-GCM keys stored as base64 secrets.
/// </summary>
public sealed class AzureKeyVaultTier1KeyVault : ITier1KeyVault
{
    /// <summary>
    /// Every key id is stored under this prefix, so id "abc" becomes secret "brabevex-tier1-abc".
    /// </summary>
    private const string SecretPrefix = "brabevex-tier1-";

    private readonly SecretClient _client;

    public AzureKeyVaultTier1KeyVault(Uri vaultUri)
    {
        ArgumentNullException.ThrowIfNull(vaultUri);
        // The credential chain is resolved from the ambient environment at call time, not at
        // construction.
        _client = new SecretClient(vaultUri, new DefaultAzureCredential());
    }

    public AzureKeyVaultTier1KeyVault(SecretClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    public async Task RegisterAsync(string keyId, byte[] keyBytes, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentNullException.ThrowIfNull(keyBytes);
        // Only exactly 32 bytes are accepted, matching the AES-256 key length, and the in-memory
        // vault applies the same rule.
        if (keyBytes.Length != 32)
            throw new ArgumentException("Tier 1 keys are 32-byte AES-256-GCM keys.", nameof(keyBytes));

        var secretName = ToSecretName(keyId);
        var value = Convert.ToBase64String(keyBytes);
        // Keys are write-once: re-registering the same value is a no-op, and a different value
        // for an existing key id is rejected.
        var existing = await TryGetAsync(keyId, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            if (existing.AsSpan().SequenceEqual(keyBytes))
                return;
            throw new InvalidOperationException($"Tier 1 key '{keyId}' is already registered with a different value.");
        }
        await _client.SetSecretAsync(secretName, value, ct).ConfigureAwait(false);
    }

    public async Task<byte[]?> TryGetAsync(string keyId, CancellationToken ct = default)
    {
        // An empty id is treated as not found instead of throwing, unlike the registration path.
        if (string.IsNullOrEmpty(keyId))
            return null;

        try
        {
            var secret = await _client.GetSecretAsync(ToSecretName(keyId), cancellationToken: ct).ConfigureAwait(false);
            var b64 = secret.Value?.Value;
            // An empty secret value also reads as absent; a value that is not valid base64 throws
            // FormatException.
            return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    private static string ToSecretName(string keyId) => SecretPrefix + keyId;
}
