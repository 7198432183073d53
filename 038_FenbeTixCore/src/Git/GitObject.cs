namespace FenbeTix.Core.Git;

/// <summary>
/// Base of the four git object kinds. Sha is the object id as loaded or computed by the store.
/// </summary>
public abstract class GitObject
{
    public string Sha { get; set; } = "";

    public abstract GitObjectType Type { get; }

    /// <summary>The object body as git stores it, without the "type size\0" header.</summary>
    public abstract byte[] SerializeContent();
}
