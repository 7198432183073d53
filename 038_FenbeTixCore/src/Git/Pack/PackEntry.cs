/*
 * Holds one pack object's type, id, data and offset, with an optional base id, base offset and
 * delta bytes.
 */
namespace FenbeTix.Core.Git.Pack;

public class PackEntry
{
    public GitObjectType ObjectType { get; set; }
    public string Sha { get; set; } = null!;
    public byte[] Data { get; set; } = [];
    public int PackOffset { get; set; }

    public string? BaseSha { get; set; }
    public long BaseOffset { get; set; }
    public byte[]? DeltaData { get; set; }
}
