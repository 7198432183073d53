using Elvitia.Mail.Store;

namespace Mail.Tests.Store;

public sealed class MailboxStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailstore-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Open_creates_schema_and_reopen_reads_same_version()
    {
        await using (var store = await MailboxStore.OpenAsync(_dir))
            Assert.Equal(MailboxSchema.CurrentVersion.ToString(),
                MailSql.ScalarText(store.Database, "SELECT schema_value FROM schema_meta WHERE schema_key = 'version'"));
        Assert.True(Directory.Exists(Path.Combine(_dir, MailboxStore.BlobsDirectoryName)));

        await using var again = await MailboxStore.OpenAsync(_dir);
        Assert.Equal(MailboxSchema.CurrentVersion.ToString(),
            MailSql.ScalarText(again.Database, "SELECT schema_value FROM schema_meta WHERE schema_key = 'version'"));
    }

    [Fact]
    public async Task Second_open_of_same_directory_is_refused()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () => await MailboxStore.OpenAsync(_dir));
        Assert.Contains("already open", ex.Message);
    }

    [Fact]
    public async Task Delivered_message_is_listed_and_body_read_back()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var db = store.Database;
        var now = DateTimeOffset.UtcNow;
        var id = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        Assert.Equal(id, MailboxMail.ResolveLocalMailbox(db, "Alice@Example.test"));

        var msgId = MailboxMail.DeliverInbound(db, id, "bob@remote.test", "Bob", "Hello",
            "plain body", null, "<m1@remote.test>", "bob@remote.test",
            [new MailAddress("alice@example.test", null)], now);

        var inbox = MailboxMail.WellKnownFolderId(db, id, "inbox");
        var listed = Assert.Single(MailboxMail.List(db, id, inbox, 10, 0));
        Assert.Equal(msgId, listed.Id);
        Assert.Equal("Hello", listed.Subject);
        Assert.Equal("plain body", MailboxMail.GetBody(db, id, msgId).Text);
    }
}
