using System.Collections.Generic;
using System.Linq;
using FenbeTix.Core.Models;

namespace FenbeTix.Core.Git;

/// Helpers for the clone-pack segment catalog stored on GitRepository.ClonePacks.
/// Old segments stay as they are, new commits append a small layer,
/// and a fold merges the catalog back into a single segment.
public static class ClonePackCatalog
{
    /// Fold once this many commits have landed since the last single-segment snapshot.
    public const int CompactAfterCommits = 100;
    /// Ceiling on segment count; reaching it forces a fold.
    public const int CompactAfterSegments = 16;

    /// The segments a clone must send, coalescing the legacy single-file fields so a repo
    /// uploaded before the catalog existed still reads as one segment.
    public static List<ClonePackSegment> EffectiveSegments(GitRepository repo)
    {
        // A non-empty catalog wins over the legacy fields, and the repo's own list is returned, so
        // adding to it changes the repo.
        if (repo.ClonePacks != null && repo.ClonePacks.Count > 0)
            return repo.ClonePacks;
        if (!string.IsNullOrEmpty(repo.ClonePackFileId))
            return new List<ClonePackSegment>
            {
                new() { FileId = repo.ClonePackFileId!, ObjectCount = repo.ClonePackObjectCount ?? 0 }
            };
        // With no pack at all the result is an empty list, never null.
        return new List<ClonePackSegment>();
    }

    /// Set a single-segment snapshot.
    public static void SetSingle(GitRepository repo, string fileId, int objectCount)
    {
        repo.ClonePackFileId = fileId;
        repo.ClonePackObjectCount = objectCount;
        // Resetting the counter makes ShouldCompact count commits from this snapshot onward.
        repo.ClonePackCommitsSinceCompact = 0;
        repo.ClonePacks = new List<ClonePackSegment>
        {
            new() { FileId = fileId, ObjectCount = objectCount }
        };
    }

    /// Append a small layer segment containing only the commits since the last upload.
    public static void Append(GitRepository repo, string fileId, int objectCount, int commitCount)
    {
        // This is either the repo's own list or a fresh one built from the legacy fields, and it
        // is stored back below either way.
        var segments = EffectiveSegments(repo);
        segments.Add(new ClonePackSegment { FileId = fileId, ObjectCount = objectCount, CommitCount = commitCount });
        repo.ClonePacks = segments;
        // Keep the legacy scalars meaning "the first (base) segment" for old readers.
        repo.ClonePackFileId = segments[0].FileId;
        // The count is the base segment's own: a base of 5000 with layers of 40 and 12 stays
        // 5000.
        repo.ClonePackObjectCount = segments[0].ObjectCount;
        // This feeds the 100-commit fold threshold and only goes back to zero in SetSingle.
        repo.ClonePackCommitsSinceCompact += commitCount;
    }

    /// When compaction should fold the catalog back into one segment.
    public static bool ShouldCompact(GitRepository repo) =>
        repo.ClonePackCommitsSinceCompact >= CompactAfterCommits
        || EffectiveSegments(repo).Count >= CompactAfterSegments;
}
