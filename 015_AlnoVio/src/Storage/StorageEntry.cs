namespace AlnoVio.Storage;

/// <summary>One volume found when listing a storage environment.</summary>
/// <param name="Name">The volume name.</param>
/// <param name="Length">The volume length in bytes.</param>
public readonly record struct StorageEntry(string Name, long Length);
