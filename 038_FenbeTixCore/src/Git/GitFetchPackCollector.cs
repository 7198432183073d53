/*
 * Gathers the objects a fetch must send, in three phases that must run in this order. Phase 1 pops
 * commits newest first from one priority queue that mixes want-side and have-side commits, so
 * have-side ancestors are marked known before want-side commits reach them. Phase 2 diffs each
 * sent commit's tree against its first parent's tree, storing changed trees and blobs and noting
 * unchanged ones as assumed held. A closure pass then loads any referenced object that is neither
 * stored nor held by the client. Loads run concurrently, so the shared sets and lists are guarded
 * by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeTix.Core.Git;

/// <summary>
/// Collects the subset of a repository implied by a fetch: every object reachable from the wants
/// and not reachable from the haves.
///
/// This intentionally does not enumerate the entire object store before traversal.
/// </summary>
public static class GitFetchPackCollector
{
    /// <summary>
    /// The returned missing list drops SHAs that were later stored or assumed held, and it holds no
    /// duplicates.
    /// </summary>
    public static async Task<(List<GitObject> objects, List<string> missingShas)> CollectAsync(
        IReadOnlyCollection<string> wants,
        IReadOnlyCollection<string> haves,
        Func<string, Task<GitObject?>> load,
        Func<string, Task>? progress = null)
    {
        var objects = new List<GitObject>();
        var missing = new List<string>();
        var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are "full:<new>" for a whole-tree walk and "diff:<old>:<new>" for a diff, so the
        // same tree can be diffed against several bases but walked in full only once.
        var treesWalked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Once a tree has been walked in full, every entry under it was already queued, so any
        // later diff of that tree is skipped.
        var treesFullyWalked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Objects the client is assumed to hold already (unchanged tree entries and identical trees).
        var assumedHave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sync = new object();
        var commitsToSend = new List<(string sha, GitCommit commit)>();
        // A HashSet passed in is used as is, keeping its own comparer; any other collection is
        // copied with a case-insensitive comparer.
        var haveSet = haves as HashSet<string> ?? new HashSet<string>(haves, StringComparer.OrdinalIgnoreCase);
        // Starts as the haves and grows with every have-side commit popped in phase 1.
        var known = new HashSet<string>(haveSet, StringComparer.OrdinalIgnoreCase);
        var knownCommits = new Dictionary<string, GitCommit>(StringComparer.OrdinalIgnoreCase);
        var seenWant = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeded with the haves so that a have's SHA reached again as a parent is not queued a
        // second time.
        var seenHave = new HashSet<string>(haveSet, StringComparer.OrdinalIgnoreCase);

        var pq = new PriorityQueue<(string sha, GitCommit commit, bool isHave), long>();
        // Counts want-side commits queued but not yet popped; phase 1 stops when this reaches
        // zero, even if have-side commits remain queued.
        int wantsInQueue = 0;

        async Task ReportEnumerating()
        {
            if (progress == null) return;
            int n;
            lock (sync) { n = objects.Count; }
            await progress($"enumerating objects: {n}");
        }

        void StoreObject(string sha, GitObject obj)
        {
            lock (sync)
            {
                if (collected.Add(sha))
                    objects.Add(obj);
            }
        }

        bool IsCollected(string sha)
        {
            lock (sync) { return collected.Contains(sha); }
        }

        void RecordMissing(string sha)
        {
            lock (sync) { missing.Add(sha); }
        }

        void AssumeHave(string? sha)
        {
            // Only 40-character values are recorded; null and any other length are ignored.
            if (sha is { Length: 40 })
            {
                lock (sync) { assumedHave.Add(sha); }
            }
        }

        bool IsNotInHaveSet(string w) => !haveSet.Contains(w);

        // Takes no lock itself; it is only called while the caller holds the lock.
        bool IsCollectedOrAssumed(string s) => collected.Contains(s) || assumedHave.Contains(s);

        // Loads a set of SHAs concurrently, then applies the results in order: commits are queued
        // newest first, tags are followed to their target, trees are walked and blobs collected.
        // `load` returns null for objects it cannot fetch; those are recorded in `missing`.
        async Task ProcessShas(List<(string sha, bool isHave)> shas)
        {
            // The loads run concurrently, but their results are applied one by one in input order,
            // so the queue and the counter change on a single path.
            var loaded = await Task.WhenAll(
                shas.Select(async s => (s.sha, s.isHave, obj: await load(s.sha))));
            foreach (var (sha, isHave, obj) in loaded)
            {
                switch (obj)
                {
                    case GitCommit commit:
                        // The priority is the negated committer time, so the min-queue pops newest
                        // first: times 1000 and 2000 become -1000 and -2000, and the 2000 commit
                        // comes out first.
                        pq.Enqueue((sha, commit, isHave), -commit.Committer.Timestamp.ToUnixTimeSeconds());
                        if (!isHave)
                            wantsInQueue++;
                        break;
                    case GitTag tag:
                        // Have-side tags are ignored; a want-side tag is stored, and its target is
                        // followed only the first time seenWant sees it.
                        if (isHave) break;
                        StoreObject(sha, tag);
                        if (seenWant.Add(tag.ObjectSha))
                            await ProcessShas(new List<(string sha, bool isHave)> { (tag.ObjectSha, false) });
                        break;
                    case GitTree:
                        // A tree named directly as a want has no base to diff against, so it is
                        // walked in full.
                        if (!isHave)
                            await WalkTree(null, sha);
                        break;
                    case GitBlob blob:
                        if (!isHave)
                            StoreObject(sha, blob);
                        break;
                    case null:
                        if (!isHave)
                            RecordMissing(sha);
                        break;
                }
            }
        }

        // Walks a tree (or the difference between two trees), collecting changed subtrees and
        // blobs. Unchanged entries are assumed to be held by the client.
        async Task WalkTree(string? oldTreeSha, string newTreeSha)
        {
            // Identical SHAs mean the whole subtree is unchanged, so it is assumed held and not
            // walked.
            if (newTreeSha == oldTreeSha)
            {
                AssumeHave(newTreeSha);
                return;
            }

            var walkKey = oldTreeSha == null ? "full:" + newTreeSha : "diff:" + oldTreeSha + ":" + newTreeSha;
            bool firstVisit;
            lock (sync)
            {
                if (treesFullyWalked.Contains(newTreeSha)) return;
                firstVisit = treesWalked.Add(walkKey);
            }
            if (!firstVisit) return;

            await ReportEnumerating();
            if (await load(newTreeSha) is not GitTree newTree)
            {
                RecordMissing(newTreeSha);
                return;
            }
            StoreObject(newTreeSha, newTree);
            if (oldTreeSha == null)
            {
                lock (sync) { treesFullyWalked.Add(newTreeSha); }
            }

            GitTree? oldTree = null;
            // If the old tree cannot be loaded, oldTree stays null and every entry is treated as
            // changed, though the walk key stays a diff key.
            if (oldTreeSha != null)
                oldTree = await load(oldTreeSha) as GitTree;

            foreach (var unchanged in GitObjectGraph.UnchangedEntryShas(newTree, oldTree))
                AssumeHave(unchanged);

            Dictionary<string, GitTreeEntry>? oldByName = null;
            if (oldTree != null)
            {
                oldByName = new Dictionary<string, GitTreeEntry>(StringComparer.Ordinal);
                foreach (var entry in oldTree.Entries)
                    oldByName[entry.Name] = entry;
            }

            var blobShas = new List<string>();
            foreach (var entry in newTree.Entries)
            {
                GitTreeEntry? oldEntry = null;
                oldByName?.TryGetValue(entry.Name, out oldEntry);
                // An entry with the same name and SHA as in the old tree is unchanged and is
                // skipped.
                if (oldEntry != null && oldEntry.Sha == entry.Sha) continue;
                // Gitlink entries are never loaded or stored.
                if (entry.IsGitLink) continue;
                if (entry.IsTree)
                    await WalkTree(oldEntry is { IsTree: true } ? oldEntry.Sha : null, entry.Sha);
                else if (!IsCollected(entry.Sha))
                    blobShas.Add(entry.Sha);
            }

            // Each blob is loaded once per walk, concurrently, and any that fails to load is
            // recorded as missing.
            await Task.WhenAll(blobShas.Distinct(StringComparer.OrdinalIgnoreCase).Select(async blobSha =>
            {
                var blob = await load(blobSha);
                if (blob == null)
                    RecordMissing(blobSha);
                else
                    StoreObject(blobSha, blob);
            }));
        }

        // Loads every object the collected set references but neither the pack nor the client
        // holds, repeating until the pack is closed or the round/hole budget runs out.
        async Task FillClosure()
        {
            var clientHas = new HashSet<string>(haveSet, StringComparer.OrdinalIgnoreCase);
            clientHas.UnionWith(known);
            if (haveSet.Count > 0)
            {
                // Assumed-held objects count as client-held only when the client sent haves; with
                // no haves, nothing is assumed, so those objects are loaded into the pack.
                lock (sync) { clientHas.UnionWith(assumedHave); }
            }

            // At most 32 rounds, since each loaded object can reveal new holes.
            for (int round = 0; round < 32; round++)
            {
                HashSet<string> holes;
                lock (sync) { holes = GitObjectGraph.MissingRequiredShas(objects, clientHas); }
                if (holes.Count == 0)
                    return;
                // More than 64 holes ends the closure: only the first 64 are reported as missing
                // and none are loaded.
                if (holes.Count > 64)
                {
                    if (progress != null)
                        await progress($"!closure abort: {holes.Count} holes (cap 64)");
                    foreach (var hole in holes.Take(64))
                        RecordMissing(hole);
                    return;
                }
                if (progress != null)
                    await progress($"!closing pack: {holes.Count} referenced objects");

                int loadedAny = 0;

                async Task LoadObject(string sha)
                {
                    var obj = await load(sha);
                    if (obj == null)
                    {
                        RecordMissing(sha);
                        return;
                    }
                    StoreObject(sha, obj);
                    // Set atomically because the LoadObject tasks run concurrently.
                    Interlocked.Exchange(ref loadedAny, 1);
                    // A loaded tree is walked in full so that its entries join the pack too.
                    if (obj is GitTree)
                        await WalkTree(null, sha);
                }

                await Task.WhenAll(holes.Select(LoadObject));
                // A round that loaded nothing cannot change the hole set, so looping again would
                // not help.
                if (loadedAny == 0)
                    return;
            }
        }

        // Phase 1: walk the commit graph from the wants, newest first, stopping at commits the
        // client already has. Each wave pops up to 24 queued commits and loads their parents concurrently.
        var initialWants = wants.Distinct(StringComparer.OrdinalIgnoreCase).Where(IsNotInHaveSet).ToList();
        // Seeded so that a parent equal to an initial want is not queued again.
        seenWant.UnionWith(initialWants);
        // The haves are loaded too, so their commits join the queue and their ancestors become
        // known as they pop.
        await ProcessShas(initialWants.Select(w => (sha: w, isHave: false))
            .Concat(haveSet.Select(h => (sha: h, isHave: true)))
            .ToList());

        while (wantsInQueue > 0 && pq.Count > 0)
        {
            var batch = new List<(string sha, GitCommit commit, bool isHave)>();
            while (batch.Count < 24 && pq.TryDequeue(out var item, out _))
                batch.Add(item);

            var next = new List<(string sha, bool isHave)>();
            // Have-side commits in a batch are handled first, so a want popped in the same batch
            // as the matching have is already known.
            foreach (var (sha, commit, _) in batch.Where(b => b.isHave))
            {
                known.Add(sha);
                knownCommits[sha] = commit;
                foreach (var parent in commit.ParentShas)
                    if (seenHave.Add(parent))
                        next.Add((parent, true));
            }

            foreach (var (sha, commit, _) in batch.Where(b => !b.isHave))
            {
                // The counter drops for every popped want, including known ones, so the loop still
                // ends.
                wantsInQueue--;
                if (known.Contains(sha)) continue;
                StoreObject(sha, commit);
                commitsToSend.Add((sha, commit));
                foreach (var parent in commit.ParentShas)
                {
                    if (!known.Contains(parent) && seenWant.Add(parent))
                        next.Add((parent, false));
                }
            }

            await ProcessShas(next);
            await ReportEnumerating();
        }

        if (progress != null)
            await progress($"!phase1: send={commitsToSend.Count} known={known.Count} missing={missing.Count}");

        // Phase 1.5: Pre-populate a map of commit SHA → commit for all commits being sent.
        var commitShaMap = commitsToSend.ToDictionary(c => c.sha, c => c.commit, StringComparer.OrdinalIgnoreCase);

        // Cache for boundary parent tree lookups.
        var boundaryTreeCache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        int diffDiagnostics = 0;
        // Phase 2: walk each sent commit's tree against its first parent's tree, so only
        // changed entries are shipped.
        foreach (var (sha, commit) in commitsToSend)
        {
            string? baseTreeSha = null;
            // A root commit keeps a null base, so its tree is walked in full.
            if (commit.ParentShas.Count > 0)
            {
                var parentSha = commit.ParentShas[0];

                // The first parent's tree is looked up among sent commits, then among have-side
                // commits popped in phase 1, and only then loaded and cached.
                if (commitShaMap.TryGetValue(parentSha, out var parentCommit))
                {
                    baseTreeSha = parentCommit.TreeSha;
                }
                else if (knownCommits.TryGetValue(parentSha, out var knownParent))
                {
                    baseTreeSha = knownParent.TreeSha;
                }
                else if (!boundaryTreeCache.TryGetValue(parentSha, out baseTreeSha))
                {
                    var parentObj = await load(parentSha);
                    baseTreeSha = (parentObj as GitCommit)?.TreeSha;
                    boundaryTreeCache[parentSha] = baseTreeSha;
                }
            }

            // Only the first three diffs are reported.
            if (progress != null && diffDiagnostics++ < 3)
                await progress($"!diff {sha[..8]} base={(baseTreeSha ?? "NULL")[..Math.Min(8, (baseTreeSha ?? "NULL").Length)]}");

            await WalkTree(baseTreeSha, commit.TreeSha);
            await ReportEnumerating();
        }

        int assumedHaveCount;
        lock (sync) { assumedHaveCount = assumedHave.Count; }
        if (progress != null)
            await progress($"!phase2: objects={objects.Count} assumedHave={assumedHaveCount} missing={missing.Count}");

        await FillClosure();

        lock (sync)
        {
            // Drops earlier misses that a later load or closure round supplied, or that are now
            // assumed held.
            missing.RemoveAll(IsCollectedOrAssumed);
        }

        // The same SHA can be recorded missing more than once, so duplicates are removed here.
        return (objects, missing.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }
}
