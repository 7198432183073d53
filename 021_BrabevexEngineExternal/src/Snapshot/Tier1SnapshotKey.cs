namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// In-memory container holding the raw key bytes for an active Tier-1 snapshot.
/// Passed into <see cref="Tier1SnapshotPublisher.PublishAsync"/> so the publisher
/// stays agnostic to where the key came from.
/// </summary>
public sealed record Tier1SnapshotKey(byte[] Key, string KeyId);
