namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Thrown when an upload would push the 2C blob past its storage cap. The consumer catches
/// it and keeps the local copy rather than retrying the upload.
/// </summary>
public sealed class Tier2StorageCapException : Exception
{
    /// <summary>
    /// currentBytes is the size that would result from the upload, reported against capBytes; both
    /// are formatted with thousands separators.
    /// </summary>
    public Tier2StorageCapException(string accountId, long currentBytes, long capBytes)
        : base($"Tier 2C storage cap exceeded for account " +
               $"'{accountId}': {currentBytes:N0} / {capBytes:N0} bytes.")
    {
        AccountId = accountId;
        CurrentBytes = currentBytes;
        CapBytes = capBytes;
    }

    public string AccountId { get; }
    public long CurrentBytes { get; }
    public long CapBytes { get; }
}
