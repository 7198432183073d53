namespace FenbeTix.Core.Git;

/// <summary>
/// A blob is the atomic unit of content in Git, representing file contents.
/// </summary>
public class GitBlob : GitObject
{
    public override GitObjectType Type => GitObjectType.Blob;

    /// <summary>Raw file bytes.</summary>
    public byte[] Data { get; set; } = [];

    public override byte[] SerializeContent() => Data;

    /// <summary>
    /// The given array is wrapped without copying, so later writes to it show in the blob.
    /// </summary>
    public static GitBlob Parse(byte[] content) => new() { Data = content };
}
