namespace AlnoVio.Recovery;

/// <summary>
/// An in-memory backup: a full base image plus the WAL a restore applies over it. The storage
/// environment form (<see cref="BackupManager"/>) is the usual one; this exists for callers that
/// already hold a backup as buffers.
/// </summary>
public sealed record BackupSet(
    BackupManifest Manifest,
    byte[] DataImage,
    IReadOnlyList<BackupSegment> Segments)
{
    /// <summary>Creates a backup set whose WAL is a single segment.</summary>
    public BackupSet(BackupManifest manifest, byte[] dataImage, byte[] walImage)
        : this(manifest, dataImage, [new BackupSegment(manifest.SegmentNumber, walImage)])
    {
    }
}

/// <summary>One WAL segment image, with the number that identifies it.</summary>
public sealed record BackupSegment(long Number, byte[] Image);
