using System.Text;

namespace FenbeTix.Core.Git;

/// <summary>
/// Annotated tag object: points at another object.
/// </summary>
public class GitTag : GitObject
{
    public override GitObjectType Type => GitObjectType.Tag;

    public string ObjectSha { get; set; } = "";
    public GitObjectType ObjectType { get; set; } = GitObjectType.Commit;
    public string Name { get; set; } = "";
    public string Message { get; set; } = "";

    public override byte[] SerializeContent()
    {
        // The type line is the lowercased enum name, e.g. Commit gives "commit". A blank line
        // separates the headers from the message.
        var text = $"object {ObjectSha}\ntype {ObjectType.ToString().ToLowerInvariant()}\ntag {Name}\n\n{Message}";
        return Encoding.UTF8.GetBytes(text);
    }
}
