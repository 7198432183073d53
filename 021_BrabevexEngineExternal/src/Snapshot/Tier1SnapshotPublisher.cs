using Microsoft.Azure.Cosmos;
using System.Security.Cryptography;
using System.Net.Http.Json;
using Brabevex.Engine.Persist;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.External.CosmosDb;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Write-side of the Tier-1 substrate publishing pipeline. Given an
/// in-RAM <see cref="Brabevex.Engine.Vocab.Vocab"/>, <see cref="EntityStore"/>, and
/// <see cref="ArticleStore"/>, this:
/// <list type="number">
///   <item>Serialises via <see cref="BinarySnapshot"/>.</item>
///   <item>Encrypts with the supplied <see cref="Tier1SnapshotKey"/>.</item>
///   <item>Uploads to blob via <see cref="IBlobBackend"/>.</item>
///   <item>Writes the manifest to Cosmos <c>tier1_snapshots</c> and (optionally)
///         flips the <c>is_active</c> pointer.</item>
/// </list>
/// </summary>
public sealed class Tier1SnapshotPublisher
{
    private readonly CosmosClient _cosmos;
    private readonly CosmosOptions _cosmosOptions;
    private readonly IBlobBackend _blobs;

    public Tier1SnapshotPublisher(
        CosmosClient cosmos,
        CosmosOptions cosmosOptions,
        IBlobBackend blobs)
    {
        ArgumentNullException.ThrowIfNull(cosmos);
        ArgumentNullException.ThrowIfNull(cosmosOptions);
        ArgumentNullException.ThrowIfNull(blobs);
        _cosmos = cosmos;
        _cosmosOptions = cosmosOptions;
        _blobs = blobs;
    }

    /// <summary>
    /// Publish a new Tier-1 snapshot. Returns the metadata row that was
    /// written to Cosmos. If <paramref name="makeActive"/> is true, also
    /// flips the active pointer (upserts every other active row with
    /// <c>is_active</c> set to <c>false</c>).
    /// </summary>
    public async Task<Tier1SnapshotMetadata> PublishAsync(
        Brabevex.Engine.Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        Tier1SnapshotKey key,
        string version,
        bool makeActive = true,
        CancellationToken ct = default,
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar = null,
        NgramOracle ngrams = null)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrEmpty(version);

        // 1. Serialise. Compounds and the other optional stores are left out.
        byte[] raw;
        using (var ms = new MemoryStream())
        {
            // Ngrams are published as their public projection only.
            BinarySnapshot.Write(ms, vocab, entities, articles, grammar: grammar, ngrams: ngrams?.PublicProjection());
            raw = ms.ToArray();
        }

        // 2. Encrypt.
        byte[] encrypted = Tier1SnapshotCrypto.Encrypt(raw, key.Key);

        // 3. SHA-256 of the encrypted bytes — what the client verifies against
        //    when it downloads (proves integrity even if the CDN is hostile).
        byte[] sha = SHA256.HashData(encrypted);

        // 4. Upload to blob.
        string blobName = Tier1SnapshotPaths.BlobNameForVersion(version);
        // Upload happens before the manifest row, so a failure here leaves no row pointing at a
        // missing blob.
        string blobUri = await _blobs.UploadAsync(blobName, encrypted, ct).ConfigureAwait(false);

        // 5. Manifest row in Cosmos.
        var metadata = new Tier1SnapshotMetadata
        {
            Id = version,
            Version = version,
            BlobUri = blobUri,
            Sha256 = Convert.ToHexStringLower(sha),
            SizeBytes = encrypted.Length,
            PublishedAt = DateTimeOffset.UtcNow,
            IsActive = makeActive,
            TripleCount = articles.All.Sum(a => a.Triples.Count),
            VocabSize = vocab.Count,
            KeyId = key.KeyId,
        };

        Container container = _cosmos
            .GetDatabase(_cosmosOptions.DatabaseName)
            .GetContainer("tier1_snapshots");

        // Upsert with id equal to version means republishing a version replaces its row rather
        // than adding a second one.
        await container.UpsertItemAsync(metadata,
            new PartitionKey(version),
            cancellationToken: ct).ConfigureAwait(false);

        // 6. Deactivate older active rows so /api/tier1/manifest can answer
        //    deterministically even if the publisher crashes between this
        //    write and a later one. Cheap enough — at most one active row
        //    exists in steady state.
        if (makeActive)
            await DeactivateOlderAsync(container, version, ct).ConfigureAwait(false);

        return metadata;
    }

    /// <summary>
    /// Compose a snapshot version id, e.g. <c>tier1-20260514-030100</c>.
    /// Useful for ad-hoc dev publishing.
    /// </summary>
    public static string NewVersionId(DateTimeOffset? now = null)
    {
        DateTime t = (now ?? DateTimeOffset.UtcNow).UtcDateTime;
        // Second resolution: two publishes in the same UTC second produce the same id and
        // overwrite each other's blob and row.
        return $"tier1-{t:yyyyMMdd-HHmmss}";
    }

    private async Task DeactivateOlderAsync(Container container, string newActiveVersion,
        CancellationToken ct)
    {
        // Cross-partition query, since each version sits in its own partition.
        const string sql = "SELECT * FROM c WHERE c.is_active = true";
        FeedIterator<Tier1SnapshotMetadata> iter = container
            .GetItemQueryIterator<Tier1SnapshotMetadata>(sql);

        while (iter.HasMoreResults)
        {
            FeedResponse<Tier1SnapshotMetadata> page = await iter
                .ReadNextAsync(ct).ConfigureAwait(false);
            foreach (Tier1SnapshotMetadata row in page)
            {
                // Skips the row just published; every other active row is rewritten with is_active
                // false in its own partition.
                if (row.Version == newActiveVersion) continue;
                row.IsActive = false;
                await container.UpsertItemAsync(row,
                    new PartitionKey(row.Version),
                    cancellationToken: ct).ConfigureAwait(false);
            }
        }
    }
}
