namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Thrown by <see cref="ICloudTier2Backend.WriteAsync"/> when an
/// <c>If-Match</c> guard rejects the upload (HTTP 412 / 409, or a
/// missing blob when the caller asserted a current blob exists).
/// </summary>
public sealed class Tier2ConcurrencyException : Exception
{
    /// <summary>
    /// attemptedETag can be null when a first-time create (no ifMatch) conflicts.
    /// </summary>
    public Tier2ConcurrencyException(string accountId, string attemptedETag)
        : base($"Concurrency conflict writing Tier 2C blob for account " +
               $"'{accountId}' (attempted ETag '{attemptedETag}').")
    {
        AccountId = accountId;
        AttemptedETag = attemptedETag;
    }

    public string AccountId { get; }
    public string AttemptedETag { get; }
}
