namespace Zaltaria.Host;

/// <summary>
/// Describes a Session Host executable by its path.
/// </summary>
internal sealed record SessionHostExe(string Path);
