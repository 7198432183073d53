using Brabevex.Engine.External.CloudTier2;
using Brabevex.Engine.External.Code;
using Brabevex.Engine.External.KeyVault;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Tokens;

namespace Brabevex.Tests.External;

public class CodeAndCloudStoreTests
{
    [Fact]
    public void IngestDirectory_RecordsFacts_AndSkipsAnUnchangedFile()
    {
        var dir = Directory.CreateTempSubdirectory("code").FullName;
        File.WriteAllText(Path.Combine(dir, "Greeter.cs"), """
            namespace Demo;
            public class Greeter : IGreeter
            {
                public string Greet() => Format("hi");
            }
            """);
        var store = new Store();

        var first = RoslynCodeIngester.IngestDirectory(store, dir);
        var second = RoslynCodeIngester.IngestDirectory(store, dir);

        Assert.Equal((1, 1), (first.FilesScanned, first.FilesUpdated));
        Assert.True(first.FactsRecorded > 0);
        Assert.Equal((1, 0, 0), (second.FilesScanned, second.FilesUpdated, second.FactsRecorded));
        var greet = Assert.Single(store.Query("Demo.Greeter.Greet", CodeRelation.Calls));
        Assert.Equal(("Format", "Greeter.cs", 4), (greet.Object, greet.SourceFile, greet.StartLine));
        Assert.Contains(store.Query("Demo.Greeter"), f => f.Relation == CodeRelation.Implements && f.Object == "IGreeter");
    }

    [Fact]
    public void IngestDirectory_RecordsANestedClass()
    {
        var dir = Directory.CreateTempSubdirectory("code").FullName;
        File.WriteAllText(Path.Combine(dir, "Outer.cs"), """
            namespace Demo;
            public class Outer
            {
                private sealed class Inner : IGreeter
                {
                    public string Greet() => Format("hi");
                }
            }
            """);
        var store = new Store();

        RoslynCodeIngester.IngestDirectory(store, dir);

        var greet = Assert.Single(store.Query("Demo.Outer.Inner.Greet", CodeRelation.Calls));
        Assert.Equal(("Format", 6), (greet.Object, greet.StartLine));
        Assert.Contains(store.Query("Demo.Outer.Inner"), f => f.Relation == CodeRelation.Implements && f.Object == "IGreeter");
    }

    [Fact]
    public async Task LocalFileBackend_StoresABrain_ReopensIt_AndRefusesAStaleWrite()
    {
        var backend = new LocalFileCloudTier2Backend(Directory.CreateTempSubdirectory("tier2c").FullName);
        var key = new byte[32];
        key[0] = 7;

        await using (var store = await EncryptedCloudTier2Store.OpenAsync(backend, "acct", key))
            store.AddArticle(NewArticle(1, store.Vocab.Intern("ferret")));

        var a = await EncryptedCloudTier2Store.OpenAsync(backend, "acct", key);
        var b = await EncryptedCloudTier2Store.OpenAsync(backend, "acct", key);
        Assert.True(a.Vocab.TryGetId("ferret", out _));
        Assert.Single(a.Articles.All);

        a.AddArticle(NewArticle(2, 0));
        await a.FlushAsync();
        b.AddArticle(NewArticle(3, 0));
        await Assert.ThrowsAsync<Tier2ConcurrencyException>(() => b.FlushAsync());
    }

    [Fact]
    public async Task LocalFileBackend_RefusesASecondFirstWrite_AndAFlushKeepsAnArticleAddedWhileItWrites()
    {
        var root = Directory.CreateTempSubdirectory("tier2c").FullName;
        var key = new byte[32];
        var a = await EncryptedCloudTier2Store.OpenAsync(new LocalFileCloudTier2Backend(root), "first", key);
        var b = await EncryptedCloudTier2Store.OpenAsync(new LocalFileCloudTier2Backend(root), "first", key);
        a.AddArticle(NewArticle(1, 0));
        await a.FlushAsync();
        b.AddArticle(NewArticle(2, 0));
        await Assert.ThrowsAsync<Tier2ConcurrencyException>(() => b.FlushAsync());

        var backend = new AddDuringWriteBackend(new LocalFileCloudTier2Backend(root));
        var store = await EncryptedCloudTier2Store.OpenAsync(backend, "busy", key);
        store.AddArticle(NewArticle(1, 0));
        backend.OnWrite = () => store.AddArticle(NewArticle(2, 0));
        await store.FlushAsync();
        await store.FlushAsync();
        var reopened = await EncryptedCloudTier2Store.OpenAsync(new LocalFileCloudTier2Backend(root), "busy", key);
        Assert.Equal(2, reopened.Articles.All.Count());
    }

    [Fact]
    public async Task InMemoryKeyVault_KeepsTheFirstKeyForAnId()
    {
        var vault = new InMemoryTier1KeyVault();
        var first = new byte[32];
        first[0] = 1;
        var second = new byte[32];
        second[0] = 2;
        await vault.RegisterAsync("k", first);
        await vault.RegisterAsync("k", first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.RegisterAsync("k", second));
        Assert.Equal(first, await vault.TryGetAsync("k"));
    }

    private sealed class AddDuringWriteBackend(ICloudTier2Backend inner) : ICloudTier2Backend
    {
        public Action? OnWrite { get; set; }

        public Task<Tier2BlobRead> ReadAsync(string accountId, CancellationToken ct = default) => inner.ReadAsync(accountId, ct);

        public async Task<string> WriteAsync(string accountId, byte[] bytes, string ifMatch, CancellationToken ct = default)
        {
            await Task.Yield();
            var onWrite = OnWrite;
            OnWrite = null;
            onWrite?.Invoke();
            return await inner.WriteAsync(accountId, bytes, ifMatch, ct);
        }
    }

    private static Article NewArticle(uint id, uint subject) =>
        new() { Id = id, Source = $"https://example.org/{id}", Subject = TokenId.From(subject) };
}
