using Microsoft.Extensions.Logging.Abstractions;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Auth;
using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Core.Files;
using Zaltaria.Core.History;
using Zaltaria.Core.Policy;

namespace Zaltaria.Tests.Core;

public sealed class ZaltariaCoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so tests never share policy, token or history files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zcore-" + Guid.NewGuid().ToString("N"));
    private readonly ZaltariaPaths _paths;
    private readonly PolicyStore _store;

    public ZaltariaCoreTests()
    {
        _paths = new ZaltariaPaths(_root);
        // The file watcher is off so that the tests' own writes are not reloaded behind their
        // back.
        _store = new PolicyStore(_paths, enableWatcher: false);
    }

    public void Dispose()
    {
        _store.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed delete of the temp root is ignored so that cleanup does not fail a test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private FileTransferService Files(IHistoryStore history) =>
        new(_paths, _store, history, new FileShareStats(), NullLogger<FileTransferService>.Instance);

    [Fact]
    public void TokenHasher_VerifiesOwnTokenOnly()
    {
        var token = TokenHasher.GenerateAgentToken();
        var (salt, hash) = TokenHasher.HashToken(token);
        Assert.True(TokenHasher.Verify(token, salt, hash));
        // A different token checked against the same salt and hash must fail.
        Assert.False(TokenHasher.Verify(TokenHasher.GenerateAgentToken(), salt, hash));
    }

    [Fact]
    public void AgentTokenVault_UnreadableFileIsNotOverwrittenBySet()
    {
        var vault = new AgentTokenVault(_paths);
        vault.Set("agent-a", "token-a");
        // Keeping only the first 10 characters leaves the file as truncated JSON.
        var partial = File.ReadAllText(_paths.AgentTokensPath)[..10];
        File.WriteAllText(_paths.AgentTokensPath, partial);

        // Set must throw rather than rewrite the file with only agent-b, which would lose agent-a.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => vault.Set("agent-b", "token-b"));
        Assert.Equal(partial, File.ReadAllText(_paths.AgentTokensPath));
        // While the file cannot be parsed, TryGet returns null instead of throwing.
        Assert.Null(vault.TryGet("agent-a"));
    }

    [Fact]
    public void PolicyStore_MigratesV1FileToCurrent()
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        // The v1 file says paused false; after migration, Paused reads true.
        File.WriteAllText(_paths.PolicyPath, """{"schemaVersion":1,"desktopRemote":{"paused":false}}""");
        using var store = new PolicyStore(_paths, enableWatcher: false);
        Assert.Equal(PolicyDocument.CurrentSchemaVersion, store.Current.SchemaVersion);
        Assert.True(store.Current.DesktopRemote.Paused);
    }

    [Fact]
    public async Task Bootstrap_NewRootGetsAdminTokenOnce()
    {
        var first = new HostBootstrap(_paths, _store, NullLogger<HostBootstrap>.Instance);
        await first.EnsureInitializedAsync();
        // The plaintext admin token is exposed only on the run that creates config/admin.token. A
        // second run on the same root gets null.
        Assert.StartsWith("adm_", first.AdminTokenPlaintextForFirstRun);
        Assert.Equal(first.AdminTokenPlaintextForFirstRun, File.ReadAllText(Path.Combine(_root, "config", "admin.token")));

        var second = new HostBootstrap(_paths, _store, NullLogger<HostBootstrap>.Instance);
        await second.EnsureInitializedAsync();
        Assert.Null(second.AdminTokenPlaintextForFirstRun);
    }

    [Fact]
    public async Task FileTransfer_ChunkedPutReadsBackIdentical()
    {
        var history = new HistoryStore(_paths, _store);
        await history.EnsureCreatedAsync();
        var files = Files(history);
        // 100 KiB written in 64 KiB chunks: offsets 0 and 65 536, the second chunk being 36 864
        // bytes.
        var data = new byte[100 * 1024];
        Random.Shared.NextBytes(data);

        await files.WriteBeginAsync(FileAreaGuard.SharedAreaId, "sub/blob.bin", data.Length, default);
        for (var off = 0; off < data.Length; off += 64 * 1024)
            await files.WriteChunkAsync(FileAreaGuard.SharedAreaId, "sub/blob.bin", off, data[off..Math.Min(data.Length, off + 64 * 1024)], default);
        files.WriteCommit(FileAreaGuard.SharedAreaId, "sub/blob.bin", "agent", "local", data.Length, 0);

        using var back = new MemoryStream();
        // Each read starts at the bytes already collected and asks for at most 64 KiB, until the
        // full length is back.
        while (back.Length < data.Length)
            back.Write(await files.ReadAsync(FileAreaGuard.SharedAreaId, "sub/blob.bin", back.Length, 64 * 1024, default));
        Assert.Equal(data, back.ToArray());
        // The root of the shared area lists only the "sub" directory created by the nested path.
        Assert.Equal(["sub"], files.List(FileAreaGuard.SharedAreaId, "").Select(e => e.Name));
    }

    [Fact]
    public void Resolve_RefusesPathsLeavingTheArea()
    {
        Assert.Equal("bad_path", Assert.Throws<FileAreaException>(() => FileAreaGuard.Resolve(_root, "../x")).Code);
        // "a/../../x" starts inside the root but resolves outside it, so it is refused too.
        Assert.Equal("bad_path", Assert.Throws<FileAreaException>(() => FileAreaGuard.Resolve(_root, "a/../../x")).Code);
        Assert.Equal(Path.Combine(_root, "a", "b.txt"), FileAreaGuard.Resolve(_root, "a/b.txt"));
    }

    [Fact]
    public async Task FileTransfer_RefusesWhenShareOffOrExtensionNotAllowed()
    {
        var doc = PolicyStore.CreateEmpty();
        // The area allows only .txt, so x.exe is denied. An unknown area id gives not_found.
        doc.FileAreas.Add(new FileAreaEntry { Id = "docs", Root = _root, AllowedExtensions = [".txt"] });
        _store.Save(doc);
        var files = Files(new HistoryStore(_paths, _store));
        Assert.Equal("denied", (await Assert.ThrowsAsync<FileAreaException>(() => files.WriteBeginAsync("docs", "x.exe", 1, default))).Code);
        Assert.Equal("not_found", Assert.Throws<FileAreaException>(() => files.List("nope", "")).Code);

        // With file sharing off, even a known area is denied.
        doc.FileShare.Enabled = false;
        _store.Save(doc);
        Assert.Equal("denied", Assert.Throws<FileAreaException>(() => files.List("docs", "")).Code);
    }

    [Fact]
    public async Task History_ListsNewestFirstAndRedactsTypedText()
    {
        var history = new HistoryStore(_paths, _store);
        await history.EnsureCreatedAsync();
        await history.AppendAsync("a1", "bot", "desktop.windows", null, true, null, 3, true);
        await history.AppendAsync("a1", "bot", "desktop.type_text", new Dictionary<string, object?> { ["text"] = "secret pw" }, true, null, 4, true);
        await history.AppendAsync("a1", "bot", "file.get", new Dictionary<string, object?> { ["token"] = "zaltaria_x" }, false, "not_found", 5, true);

        // Entries come back newest first, the reverse of the order they were appended.
        var rows = await history.ListRecentAsync(10);
        Assert.Equal(["file.get", "desktop.type_text", "desktop.windows"], rows.Select(r => r.ToolName));
        Assert.DoesNotContain("secret", rows[1].ArgsSummary);
        // Typed text is replaced by its length: "secret pw" is 9 characters.
        Assert.Contains("\"length\":9", rows[1].ArgsSummary);
        // The token argument's value must not appear in the summary.
        Assert.DoesNotContain("zaltaria_x", rows[0].ArgsSummary);
        Assert.Equal("not_found", rows[0].ErrorCode);
    }
}
