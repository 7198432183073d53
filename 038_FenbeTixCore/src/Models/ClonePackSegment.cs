namespace FenbeTix.Core.Models;

/// <summary>One stored pack file of a repository's clone pack.</summary>
public class ClonePackSegment
{
    public string FileId { get; set; } = "";
    public int ObjectCount { get; set; }
    public int CommitCount { get; set; }
}
