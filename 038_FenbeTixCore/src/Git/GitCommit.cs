using System.Text;

namespace FenbeTix.Core.Git;

/// <summary>
/// Git commit object: its tree, parents, signatures and message.
/// </summary>
public class GitCommit : GitObject
{
    public override GitObjectType Type => GitObjectType.Commit;

    public string TreeSha { get; set; } = "";
    public List<string> ParentShas { get; set; } = [];
    public GitSignature Author { get; set; } = new();
    public GitSignature Committer { get; set; } = new();
    public string Message { get; set; } = "";

    public override byte[] SerializeContent()
    {
        var sb = new StringBuilder();
        // Header order is fixed: tree, parents, author, committer. A reordered body hashes to a
        // different id.
        sb.Append("tree ").Append(TreeSha).Append('\n');
        // A root commit has no parent lines, and a merge has two or more.
        foreach (var parent in ParentShas)
            sb.Append("parent ").Append(parent).Append('\n');
        sb.Append("author ").Append(Author).Append('\n');
        sb.Append("committer ").Append(Committer).Append('\n');
        // A blank line ends the headers. The message is appended as is, with no newline added.
        sb.Append('\n').Append(Message);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
