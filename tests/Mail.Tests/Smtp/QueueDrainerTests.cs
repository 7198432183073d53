using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;
using MimeKit;

namespace Mail.Tests.Smtp;

public sealed class QueueDrainerTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "maildrain-" + Guid.NewGuid().ToString("N"));
    private MailboxStore _store = null!;

    public async Task InitializeAsync() => _store = await MailboxStore.OpenAsync(_dir);

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// This delivery stub refuses every recipient it is handed with a permanent 550 failure.
    /// </summary>
    private sealed class Refusing : ISmtpDelivery
    {
        public Task DeliverAsync(string envelopeFrom, string envelopeTo, MimeMessage message, CancellationToken cancellationToken) =>
            throw new SmtpPermanentFailureException(550, "5.1.1 no such user");
    }

    [Fact]
    public async Task Local_recipient_is_delivered_and_remote_refusal_bounces_to_sender()
    {
        var db = _store.Database;
        var now = DateTimeOffset.UtcNow;
        var alice = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        var bob = MailboxProvisioner.CreatePersonal(db, "bob", "example.test", "Bob", "user:bob", now);
        MailboxMail.Send(db, alice, "alice@example.test", new OutboundMessage("Lunch", "at noon", null,
            [new MailAddress("bob@example.test", "Bob"), new MailAddress("carol@remote.test", null)], [], [], null!, now),
            now, saveToSentItems: true);

        var drainer = new QueueDrainer(new Refusing(), "example.test", "elvitia", null!, _store.BlobsDirectory);
        // One pass handles both queued recipients. Bob is local and is delivered into his inbox,
        // while the remote refusal becomes a bounce to alice.
        Assert.Equal(2, await drainer.DrainOnceAsync(db, now.AddSeconds(1)));

        var delivered = Assert.Single(MailboxMail.List(db, bob, MailboxMail.WellKnownFolderId(db, bob, "inbox"), 10, 0));
        Assert.Equal("Lunch", delivered.Subject);
        Assert.StartsWith("at noon", MailboxMail.GetBody(db, bob, delivered.Id).Text);
        var dsn = Assert.Single(MailboxMail.List(db, alice, MailboxMail.WellKnownFolderId(db, alice, "inbox"), 10, 0));
        // The bounce is recognised by the subject DsnReport derives from the original subject.
        Assert.Equal(DsnReport.Subject("Lunch"), dsn.Subject);
        // An hour later nothing is left to drain, so a permanent failure is not retried.
        Assert.Equal(0, await drainer.DrainOnceAsync(db, now.AddHours(1)));
    }
}
