using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Brabevex.Engine.External.Snapshot;
using Brabevex.Engine.Persist;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Shared.Dto;

namespace Brabevex.Tests.External;

public class Tier1SnapshotTests
{
    /// <summary>
    /// Answers 200 with the JSON of whatever the path maps to, and 404 when the map gives null.
    /// </summary>
    private sealed class Api(Func<string, object?> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request.RequestUri!.AbsolutePath) is { } body
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task PublishedBlob_LoadsBackAsAReader_AndATamperedHashIsRefused()
    {
        var vocab = new Brabevex.Engine.Vocab.Vocab();
        var articles = new ArticleStore();
        var article = new Article { Id = 1, Source = "https://example.org/ferret", Subject = TokenId.From(vocab.Intern("ferret")) };
        article.Triples.Add(new Triple { Subject = new TripleEntity("ferret"), Relation = TripleRelation.Attr, Verb = "eat", Object = new TripleEntity("meat") });
        // "meat" is interned after the triple is built, so the reader must find both words in the
        // vocab.
        vocab.Intern("meat");
        articles.Add(article);
        using var ms = new MemoryStream();
        BinarySnapshot.Write(ms, vocab, new EntityStore(), articles);
        var key = RandomNumberGenerator.GetBytes(32);
        var encrypted = Tier1SnapshotCrypto.Encrypt(ms.ToArray(), key);

        var blobs = new LocalFolderBlobBackend(Directory.CreateTempSubdirectory("tier1").FullName);
        var uri = await blobs.UploadAsync(Tier1SnapshotPaths.BlobNameForVersion("v1"), encrypted);
        // Lowercase hex SHA-256 of the encrypted bytes; the manifest must report exactly this for
        // the load to succeed.
        var sha = Convert.ToHexStringLower(SHA256.HashData(encrypted));
        // The manifest reports the given version and hash, the key endpoint serves the key as
        // base64 under id "k1", and every other path answers 404.
        Tier1SnapshotLoader Loader(string version, string hash) => new(
            new HttpClient(new Api(path => path switch
            {
                "/api/tier1/manifest" => new Tier1ManifestResponse(version, uri, hash, encrypted.Length, "k1", DateTimeOffset.UtcNow),
                "/api/tier1/key/k1" => new Tier1KeyResponse("k1", Convert.ToBase64String(key)),
                _ => null,
            })) { BaseAddress = new Uri("http://brain.test") },
            new Tier1SnapshotLoaderOptions { BlobBackend = blobs });

        var loader = Loader("v1", sha);
        Assert.Equal("v1", await loader.RefreshAsync());
        var reader = loader.Current;
        Assert.True(reader.Vocab.TryGetId("ferret", out var ferret));
        Assert.True(reader.Vocab.TryGetId("meat", out var meat));
        Assert.True(reader.ContainsTriple(TokenId.From(ferret), TripleRelation.Attr, TokenId.From(meat)));
        // Triples are directed: the reversed pair must not be found.
        Assert.False(reader.ContainsTriple(TokenId.From(meat), TripleRelation.Attr, TokenId.From(ferret)));

        // A manifest hash that differs from the blob's must make RefreshAsync throw rather than
        // load.
        await Assert.ThrowsAsync<Tier1SnapshotIntegrityException>(() => Loader("v1", new string('0', 64)).RefreshAsync());
    }
}
