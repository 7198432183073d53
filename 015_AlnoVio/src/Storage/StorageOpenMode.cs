namespace AlnoVio.Storage;

/// <summary>How an open treats an existing or missing volume.</summary>
public enum StorageOpenMode
{
    OpenExisting,
    OpenOrCreate,
    CreateNew,
    ReadOnly,
}
