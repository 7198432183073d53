using System.Security.Cryptography;
using System.Text;
using FenbeTix.Core.Git;
using FenbeTix.Core.Git.Protocol;

namespace FenbeTix.Tests.FenbeTixCore;

public class GitTests
{
    /// <summary>
    /// Sets the git object id: lowercase hex SHA-1 over "&lt;type&gt; &lt;length&gt;\0" followed by
    /// the body. A blob "hello" is hashed with the header "blob 5\0".
    /// </summary>
    private static T Stored<T>(T obj, Dictionary<string, GitObject> store) where T : GitObject
    {
        var body = obj.SerializeContent();
        var header = Encoding.ASCII.GetBytes($"{obj.Type.ToString().ToLowerInvariant()} {body.Length}\0");
        obj.Sha = Convert.ToHexString(SHA1.HashData([.. header, .. body])).ToLowerInvariant();
        store[obj.Sha] = obj;
        return obj;
    }

    /// <summary>
    /// Entries are named f0, f1, ... in argument order.
    /// </summary>
    private static GitTree Tree(Dictionary<string, GitObject> store, params GitObject[] files) =>
        Stored(new GitTree { Entries = files.Select((f, i) => new GitTreeEntry { Name = $"f{i}", Sha = f.Sha }).ToList() }, store);

    /// <summary>
    /// Only the committer is set; a different time gives a different sha for the same tree and
    /// parents.
    /// </summary>
    private static GitCommit Commit(Dictionary<string, GitObject> store, GitTree tree, int time, params string[] parents) =>
        Stored(new GitCommit
        {
            TreeSha = tree.Sha,
            ParentShas = [.. parents],
            Committer = new GitSignature { Name = "a", Email = "a@x", Timestamp = DateTimeOffset.FromUnixTimeSeconds(time) }
        }, store);

    /// <summary>
    /// Looks shas up in the dictionary; an absent sha loads as null.
    /// </summary>
    private static Task<(List<GitObject> objects, List<string> missingShas)> Collect(
        Dictionary<string, GitObject> store, string[] wants, string[] haves) =>
        GitFetchPackCollector.CollectAsync(wants, haves, sha => Task.FromResult(store.GetValueOrDefault(sha)));

    [Fact]
    public void TreeSerializesAndParsesBack()
    {
        var tree = new GitTree { Entries = [
            new GitTreeEntry { Mode = "100644", Name = "a.txt", Sha = new string('a', 40) },
            new GitTreeEntry { Mode = "40000", Name = "dir", Sha = new string('b', 40) }] };

        // Git writes directory mode as "40000" with no leading zero; the second entry must come
        // back as a tree.
        var back = GitTree.Parse(tree.SerializeContent());

        Assert.Equal(tree.Entries.Select(e => (e.Mode, e.Name, e.Sha)), back.Entries.Select(e => (e.Mode, e.Name, e.Sha)));
        Assert.True(back.Entries[1].IsTree);
    }

    [Fact]
    public void TruncatedTreeIsRejected() =>
        Assert.Throws<FormatException>(() => GitTree.Parse(Encoding.ASCII.GetBytes("100644 a\0short")));

    [Fact]
    public void SignatureRoundTripsWithNegativeOffset()
    {
        var sig = GitSignature.Parse("Jane Doe <jane@x.org> 1700000000 -0530");

        Assert.Equal("Jane Doe <jane@x.org> 1700000000 -0530", sig.ToString());
        // -0530 is minus five hours thirty, so both TimeSpan parts are negative.
        Assert.Equal(new TimeSpan(-5, -30, 0), sig.Timestamp.Offset);
    }

    [Fact]
    public async Task CollectsCommitTreeAndBlobFromStore()
    {
        var store = new Dictionary<string, GitObject>();
        var blob = Stored(new GitBlob { Data = "hello"u8.ToArray() }, store);
        var tree = Tree(store, blob);
        var commit = Commit(store, tree, 100);

        var (objects, missing) = await Collect(store, [commit.Sha], []);

        Assert.Equal(new[] { commit.Sha, tree.Sha, blob.Sha }.Order(), objects.Select(o => o.Sha).Order());
        Assert.Empty(missing);
    }

    [Fact]
    public async Task FetchWithHaveSendsOnlyNewObjects()
    {
        var store = new Dictionary<string, GitObject>();
        var a = Stored(new GitBlob { Data = "a"u8.ToArray() }, store);
        var b = Stored(new GitBlob { Data = "b"u8.ToArray() }, store);
        var c1 = Commit(store, Tree(store, a), 100);
        var tree2 = Tree(store, a, b);
        var c2 = Commit(store, tree2, 200, c1.Sha);

        var (objects, missing) = await Collect(store, [c2.Sha], [c1.Sha]);

        // Blob a is reachable from the have c1, so only c2, its tree and blob b are sent.
        Assert.Equal(new[] { c2.Sha, tree2.Sha, b.Sha }.Order(), objects.Select(o => o.Sha).Order());
        Assert.Empty(missing);
    }

    [Fact]
    public async Task UnloadableBlobIsReportedMissing()
    {
        var store = new Dictionary<string, GitObject>();
        var blob = Stored(new GitBlob { Data = "gone"u8.ToArray() }, store);
        var commit = Commit(store, Tree(store, blob), 100);
        // Removed after hashing, so the tree still points at a sha the store can no longer load.
        store.Remove(blob.Sha);

        var (_, missing) = await Collect(store, [commit.Sha], []);

        Assert.Equal([blob.Sha], missing);
    }

    [Fact]
    public void MissingRequiredShasSkipsGitLinksAndHaves()
    {
        var tree = new GitTree { Entries = [
            new GitTreeEntry { Name = "sub", Mode = "160000", Sha = new string('1', 40) },
            new GitTreeEntry { Name = "have", Sha = new string('2', 40) },
            new GitTreeEntry { Name = "lost", Sha = new string('3', 40) }] };

        // Mode 160000 is a gitlink to a commit in another repository and is never required. The
        // "have" sha is already held, so only "lost" is reported.
        var missing = GitObjectGraph.MissingRequiredShas([tree], new HashSet<string> { new string('2', 40) });

        Assert.Equal([new string('3', 40)], missing);
    }

    [Fact]
    public async Task SidebandWriterFramesPackAndEndsWithFlush()
    {
        var ms = new MemoryStream();
        var writer = new SidebandWriter(ms);

        await writer.PackAsync("PACK"u8.ToArray());
        await writer.CompleteAsync();
        await writer.CompleteAsync();
        await writer.ProgressAsync("late");

        // A pkt-line's 4 hex digits count themselves: 4 + 1 band byte + 4 bytes of "PACK" = 9,
        // giving "0009". Band 1 carries pack data and "0000" is the flush. The second Complete and
        // the late progress add nothing.
        Assert.Equal("0009\u0001PACK0000", Encoding.ASCII.GetString(ms.ToArray()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => writer.PackAsync([1]));
    }

    [Fact]
    public async Task SidebandErrorWritesBandThreeThenFlush()
    {
        var ms = new MemoryStream();
        var writer = new SidebandWriter(ms);

        await writer.ErrorAsync("bad");

        // 4 + 1 + 3 bytes of "bad" = 8, on band 3; an error also completes the writer.
        Assert.Equal("0008\u0003bad0000", Encoding.ASCII.GetString(ms.ToArray()));
        Assert.True(writer.IsCompleted);
    }

    [Fact]
    public void FingerprintIgnoresRefOrderButNotHead()
    {
        var x = new Dictionary<string, string> { ["refs/heads/a"] = "1", ["refs/heads/b"] = "2" };
        var y = new Dictionary<string, string> { ["refs/heads/b"] = "2", ["refs/heads/a"] = "1" };

        Assert.Equal(ClonePackFingerprint.Compute(x, "1"), ClonePackFingerprint.Compute(y, "1"));
        // A missing HEAD must change the fingerprint.
        Assert.NotEqual(ClonePackFingerprint.Compute(x, "1"), ClonePackFingerprint.Compute(x, null));
    }

    [Fact]
    public void CatalogAppendOnLegacyRepoKeepsBaseAndTotals()
    {
        // A repo with only ClonePackFileId set and no segment list.
        var repo = new FenbeTix.Core.Models.GitRepository { ClonePackFileId = "base", ClonePackObjectCount = 5000 };

        ClonePackCatalog.Append(repo, "layer", 40, 100);

        // The base stays the first segment and the object total is unchanged at 5000; this append
        // makes compaction due.
        Assert.Equal(["base", "layer"], ClonePackCatalog.EffectiveSegments(repo).Select(s => s.FileId));
        Assert.Equal(5000, repo.ClonePackObjectCount);
        Assert.True(ClonePackCatalog.ShouldCompact(repo));
        // Folding into one segment of 5000 + 40 = 5040 objects clears the need to compact.
        ClonePackCatalog.SetSingle(repo, "folded", 5040);
        Assert.False(ClonePackCatalog.ShouldCompact(repo));
    }
}
