namespace Brabevex.Engine.Substrate;

/// <summary>The kind of source a piece of knowledge came from.</summary>
public enum SourceKind : byte
{
    /// <summary>
    /// Byte values are stored with knowledge, so keep each number fixed when adding kinds.
    /// </summary>
    Curated = 0,
    UserSupplied = 1,
    Grokipedia = 2,
    Wikipedia = 3,
    Scholarly = 4,
    News = 5,
    Community = 6,
    Web = 7,
    Code = 8,
}
