namespace AlnoVio.Wal;

/// <summary>How redo must treat a record. Stored as the record's flags byte.</summary>
[Flags]
public enum WalRecordFlags : byte
{
    None = 0,
    /// <summary>The payload is a complete page image.</summary>
    HasFullPageImage = 1,
}
