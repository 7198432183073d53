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
        // The store is disposed before reopening because a second open of the same directory is
        // refused, as the next test shows.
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
        // Address lookup ignores case in both the local part and the domain.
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
    /// <summary>
    /// This reads the stored counters directly, so the tests check the counts kept up to date on
    /// writes.
    /// </summary>
    private static (long Total, long Unread) Counts(MailboxStore store, string folderId)
    {
        var row = MailSql.Query(store.Database, "SELECT total_count, unread_count FROM folders WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(folderId)))).Rows[0];
        return (row[0].AsInt64, row[1].AsInt64);
    }

    [Fact]
    public async Task Folder_counts_follow_inbound_delivery_and_draft_send()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var db = store.Database;
        var now = DateTimeOffset.UtcNow;
        var id = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        var inbox = MailboxMail.WellKnownFolderId(db, id, "inbox")!;
        var drafts = MailboxMail.WellKnownFolderId(db, id, "drafts")!;
        var sent = MailboxMail.WellKnownFolderId(db, id, "sentitems")!;

        MailboxMail.DeliverInbound(db, id, "bob@remote.test", "Bob", "Hello", "plain body", null,
            "<m1@remote.test>", "bob@remote.test", [new MailAddress("alice@example.test", null)], now);
        // A newly delivered message counts as both present and unread.
        Assert.Equal((1L, 1L), Counts(store, inbox));

        var draft = MailboxMail.CreateDraft(db, id, "alice@example.test",
            new OutboundMessage("Hi", "text", null, [new MailAddress("bob@remote.test", null)], [], [], null, now), now);
        MailboxMail.SendDraft(db, id, draft, "alice@example.test", now);
        // Sending moves the draft out of drafts and into sent items as an already-read message.
        Assert.Equal((0L, 0L), Counts(store, drafts));
        Assert.Equal((1L, 0L), Counts(store, sent));
    }

    [Fact]
    public async Task Attachment_content_survives_a_rolled_back_purge()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var db = store.Database;
        var now = DateTimeOffset.UtcNow;
        var id = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        var draft = MailboxMail.CreateDraft(db, id, "alice@example.test",
            new OutboundMessage("Hi", "text", null, [new MailAddress("bob@remote.test", null)], [], [], null, now), now);
        var attachment = MailboxAttachments.Add(db, id, draft, store.BlobsDirectory, "notes.txt", "text/plain", "notes"u8.ToArray(), now);

        // The transaction is disposed without a commit, so it rolls back. The attachment blob must
        // still be readable afterwards.
        using (var tx = db.BeginTransaction(false))
            MailboxAttachments.PurgeForMessage(db, tx, draft, store.BlobsDirectory);

        Assert.Equal("notes"u8.ToArray(), MailboxAttachments.ReadContent(db, id, draft, attachment.Id).Bytes);

        // Deleted for good, the message's blob files go once the deletion is committed.
        MailboxMail.Delete(db, id, draft, now, store.BlobsDirectory);
        MailboxMail.Delete(db, id, draft, now, store.BlobsDirectory);
        Assert.Empty(Directory.GetFiles(store.BlobsDirectory, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Folder_is_not_moved_under_its_own_subfolder()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var db = store.Database;
        var now = DateTimeOffset.UtcNow;
        var id = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        var parent = MailboxFolders.Create(db, id, "Projects", null, now);
        var child = MailboxFolders.Create(db, id, "2024", parent, now);

        // Moving a folder under its own child and moving it under itself are both refused.
        Assert.Throws<InvalidOperationException>(() => MailboxFolders.Patch(db, id, parent, null, child, now));
        Assert.Throws<InvalidOperationException>(() => MailboxFolders.Patch(db, id, parent, null, parent, now));
        // A top-level folder stores Guid.Empty as its parent, so this shows the failed moves
        // changed nothing.
        Assert.Equal(Guid.Empty.ToString(), MailSql.Query(db, "SELECT parent_id FROM folders WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(parent)))).Rows[0][0].AsString);
    }

    [Fact]
    public async Task Older_cancel_leaves_the_rescheduled_event_confirmed()
    {
        await using var store = await MailboxStore.OpenAsync(_dir);
        var db = store.Database;
        var now = DateTimeOffset.UtcNow;
        var id = MailboxProvisioner.CreatePersonal(db, "alice", "example.test", "Alice", "user:alice", now);
        // Both invitations share UID ev-1, so they apply to the same event. Only METHOD and
        // SEQUENCE differ.
        static string Ics(string method, int sequence) =>
            $"BEGIN:VCALENDAR\nMETHOD:{method}\nBEGIN:VEVENT\nUID:ev-1\nSEQUENCE:{sequence}\nDTSTART:20300101T090000Z\n" +
            "DTEND:20300101T100000Z\nSUMMARY:Review\nORGANIZER:MAILTO:bob@remote.test\nATTENDEE:MAILTO:alice@example.test\nEND:VEVENT\nEND:VCALENDAR";

        MailboxCalendar.ApplyIcs(db, id, "alice@example.test", "m1", Ics("REQUEST", 2), now);
        // The CANCEL carries SEQUENCE 1, older than the applied REQUEST at 2. It must be ignored,
        // leaving the event confirmed at sequence 2.
        MailboxCalendar.ApplyIcs(db, id, "alice@example.test", "m2", Ics("CANCEL", 1), now);

        var ev = Assert.Single(MailboxCalendar.ListWindow(db, id, new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero),
            new DateTimeOffset(2030, 1, 2, 0, 0, 0, TimeSpan.Zero)));
        Assert.Equal("confirmed", ev.Status);
        Assert.Equal(2, ev.Sequence);
    }

    [Fact]
    public void Calendar_summary_line_breaks_and_quoted_parameters_survive_a_round_trip()
    {
        // The summary holds an escaped "\n" that must come back as a newline. The quoted SENT-BY
        // value contains a colon, so the organizer address starts after the first colon outside
        // the quotes.
        const string invite = "BEGIN:VCALENDAR\nMETHOD:REQUEST\nBEGIN:VEVENT\nUID:ev-2\nDTSTART:20300101T090000Z\n" +
            "SUMMARY:Review\\nRoom 4\nORGANIZER;SENT-BY=\"mailto:assistant@remote.test\":mailto:bob@remote.test\nEND:VEVENT\nEND:VCALENDAR";
        Assert.True(CalendarIcs.TryParse(invite, out var draft));
        Assert.Equal("bob@remote.test", draft.OrganizerAddress);
        Assert.Equal("Review\nRoom 4", draft.Summary);

        var stored = new StoredCalendarEvent("e", draft.Uid, "", draft.Summary, "2030-01-01T09:00:00Z", "2030-01-01T10:00:00Z",
            0, "confirmed", "accepted", draft.OrganizerAddress, "", 0, "m1", 1);
        // Formatting must escape the newline again so that it survives parsing, in the reply as
        // well as the request.
        Assert.True(CalendarIcs.TryParse(CalendarIcs.FormatReply(stored, "alice@example.test", "accepted"), out var reply));
        Assert.Equal("Review\nRoom 4", reply.Summary);
        Assert.True(CalendarIcs.TryParse(CalendarIcs.FormatRequest(stored, []), out var request));
        Assert.Equal("Review\nRoom 4", request.Summary);
    }
}
