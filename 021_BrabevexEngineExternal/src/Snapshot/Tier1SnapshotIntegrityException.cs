namespace Brabevex.Engine.External.Snapshot;

/// <summary>Thrown when a downloaded snapshot's hash doesn't match its manifest.</summary>
public sealed class Tier1SnapshotIntegrityException : Exception
{
    /// <summary>
    /// Thrown before decryption, so a hash mismatch never reaches the key fetch.
    /// </summary>
    public Tier1SnapshotIntegrityException(string message) : base(message)
    {
    }
}
