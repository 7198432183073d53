namespace Brabevex.Engine.External.CloudTier2;

// Returns the encryption key for the given account.
public interface ICloudTier2KeyProvider
{
    /// <summary>
    /// The same account id is expected to yield the same key, or earlier backups cannot be
    /// decrypted.
    /// </summary>
    byte[] KeyFor(string accountId);
}
