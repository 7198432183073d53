namespace Zaltaria.Core.Files;

/// <summary>
///     One row in a file area listing (<c>name</c>, type, size, modified).
/// </summary>
/// <param name="Name">Entry name (file or folder, no path separators).</param>
/// <param name="IsDir">True when the entry is a folder.</param>
/// <param name="Size">File size in bytes; 0 for folders.</param>
/// <param name="ModifiedUtc">Last write time in UTC.</param>
public sealed record FileListEntry(
    string Name,
    bool IsDir,
    long Size,
    DateTimeOffset ModifiedUtc);
