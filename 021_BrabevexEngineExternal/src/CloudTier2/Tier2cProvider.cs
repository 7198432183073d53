namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Opens the device's Tier-2C for one account: get the account key from the key provider and
/// open an <see cref="EncryptedCloudTier2Store"/> over the backend with it.
/// </summary>
public sealed class Tier2cProvider
{
    private readonly ICloudTier2Backend _backend;
    private readonly ICloudTier2KeyProvider _keys;

    public Tier2cProvider(ICloudTier2Backend backend, ICloudTier2KeyProvider keys)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(keys);
        _backend = backend;
        _keys = keys;
    }

    /// <summary>
    /// Fetch the account key and open its Tier-2C.
    /// </summary>
    public Task<EncryptedCloudTier2Store> OpenAsync(
        string accountId,
        CancellationToken ct = default,
        long capBytes = long.MaxValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // KeyFor is synchronous and may block on a network fetch for the HTTP key provider before
        // the store opens.
        var key = _keys.KeyFor(accountId);
        return EncryptedCloudTier2Store.OpenAsync(_backend, accountId, key, ct, capBytes);
    }
}
