using System.Net;
using System.Net.Sockets;
using System.Text;
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;

namespace Mail.Tests.Smtp;

/// <summary>
/// Each test gets its own temporary directory and store, with one personal mailbox for alice on
/// example.test.
/// </summary>
public sealed class InboundSmtpServerTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailsmtp-" + Guid.NewGuid().ToString("N"));
    private MailboxStore _store = null!;
    private string _mailbox = null!;

    public async Task InitializeAsync()
    {
        _store = await MailboxStore.OpenAsync(_dir);
        _mailbox = MailboxProvisioner.CreatePersonal(_store.Database, "alice", "example.test", "Alice", "user:alice", DateTimeOffset.UtcNow);
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // A failed cleanup of the temporary directory is ignored so that it never fails the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, and the tests connect through server.Port.
    /// </summary>
    private InboundSmtpServer Start(bool requireProxy) =>
        new(_store.Database, "example.test", "mx.example.test", IPAddress.Loopback, 0, requireProxy, _store.BlobsDirectory);

    /// <summary>
    /// Multiline SMTP replies mark every line but the last with '-' after the code, as in "250-"
    /// and then "250 ". This reads up to the final line and returns only that line.
    /// </summary>
    private static async Task<string> Send(StreamWriter writer, StreamReader reader, string line)
    {
        await writer.WriteLineAsync(line);
        string reply;
        do reply = (await reader.ReadLineAsync())!;
        while (reply.Length > 3 && reply[3] == '-');
        return reply;
    }

    [Fact]
    public async Task Proxied_session_delivers_to_known_mailbox_and_refuses_unknown()
    {
        await using var server = Start(requireProxy: true);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.UTF8);
        // With requireProxy set, the PROXY v1 line goes before any SMTP command. The test expects
        // the greeting only after sending it.
        await writer.WriteLineAsync("PROXY TCP4 1.2.3.4 127.0.0.1 40000 25");
        Assert.StartsWith("220 mx.example.test", await reader.ReadLineAsync());

        Assert.StartsWith("250 ", await Send(writer, reader, "EHLO sender.test"));
        Assert.StartsWith("250 ", await Send(writer, reader, "MAIL FROM:<bob@remote.test>"));
        // An unknown local recipient is refused on its own, and the session goes on to accept the
        // next RCPT.
        Assert.StartsWith("550 5.1.1", await Send(writer, reader, "RCPT TO:<nobody@example.test>"));
        Assert.StartsWith("250 2.1.5", await Send(writer, reader, "RCPT TO:<alice@example.test>"));
        Assert.StartsWith("354", await Send(writer, reader, "DATA"));
        // The leading dot is doubled on the wire for dot-stuffing. The stored body must start with
        // a single dot, as checked below.
        await writer.WriteAsync("From: Bob <bob@remote.test>\r\nTo: alice@example.test\r\nSubject: Hi\r\nMessage-ID: <s1@remote.test>\r\n\r\n..dotted\r\n");
        Assert.StartsWith("250 2.0.0", await Send(writer, reader, "."));
        Assert.StartsWith("221", await Send(writer, reader, "QUIT"));

        var message = Assert.Single(MailboxMail.List(_store.Database, _mailbox, null, 10, 0));
        Assert.Equal("Hi", message.Subject);
        Assert.StartsWith(".dotted", MailboxMail.GetBody(_store.Database, _mailbox, message.Id).Text);
        var raw = Encoding.UTF8.GetString(MailboxMail.ReadRawBlob(_store.Database, _mailbox, message.Id)!);
        // The Received trace has to name the address from the PROXY line, not the loopback peer of
        // the socket.
        Assert.Contains("from 1.2.3.4 by mx.example.test", raw);
    }

    [Fact]
    public async Task Session_without_required_preamble_is_dropped()
    {
        await using var server = Start(requireProxy: true);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        var stream = client.GetStream();
        // No PROXY preamble is sent, so the server must close without a greeting. ReadLineAsync
        // then returns null, and the timeout turns a hang into a failure.
        await stream.WriteAsync("EHLO sender.test\r\n"u8.ToArray());
        var reader = new StreamReader(stream);
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Proxy_v2_preamble_names_source_and_leaves_stream_at_session()
    {
        // This is a binary v2 header followed by one byte, 'E', that belongs to the SMTP session.
        byte[] v2 = [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A, 0x21, 0x11, 0x00, 0x0C,
            1, 2, 3, 4, 127, 0, 0, 1, 0x9C, 0x40, 0x00, 0x19, (byte)'E'];
        using var stream = new MemoryStream(v2);
        var source = await ProxyPreamble.ReadAsync(stream, CancellationToken.None);
        Assert.Equal(IPAddress.Parse("1.2.3.4"), source?.Address);
        // The reader must consume exactly the header and no further, or the first session byte
        // would be lost.
        Assert.Equal('E', stream.ReadByte());
    }
    [Fact]
    public async Task Eight_bit_body_in_a_legacy_charset_is_stored_as_sent()
    {
        await using var server = Start(requireProxy: false);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.UTF8);
        Assert.StartsWith("220", await reader.ReadLineAsync());
        Assert.StartsWith("250 ", await Send(writer, reader, "EHLO sender.test"));
        Assert.StartsWith("250 ", await Send(writer, reader, "MAIL FROM:<bob@remote.test> BODY=8BITMIME"));
        Assert.StartsWith("250 2.1.5", await Send(writer, reader, "RCPT TO:<alice@example.test>"));
        Assert.StartsWith("354", await Send(writer, reader, "DATA"));
        // The Latin-1 bytes are written straight to the stream, bypassing the UTF-8 writer.
        // AutoFlush means nothing from the writer is still buffered ahead of them.
        await stream.WriteAsync(Encoding.Latin1.GetBytes("From: bob@remote.test\r\nSubject: Menu\r\n" +
            "Content-Type: text/plain; charset=iso-8859-1\r\nContent-Transfer-Encoding: 8bit\r\n\r\nCaf\u00e9 cr\u00e8me\r\n"));
        Assert.StartsWith("250 2.0.0", await Send(writer, reader, "."));

        var message = Assert.Single(MailboxMail.List(_store.Database, _mailbox, null, 10, 0));
        // The body comes back decoded with the declared charset, which shows the bytes were kept
        // as sent.
        Assert.StartsWith("Caf\u00e9 cr\u00e8me", MailboxMail.GetBody(_store.Database, _mailbox, message.Id).Text);
    }

    [Fact]
    public async Task Connection_lost_before_the_end_of_data_stores_nothing()
    {
        await using var server = Start(requireProxy: false);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.UTF8);
        Assert.StartsWith("220", await reader.ReadLineAsync());
        Assert.StartsWith("250 ", await Send(writer, reader, "MAIL FROM:<bob@remote.test>"));
        Assert.StartsWith("250 2.1.5", await Send(writer, reader, "RCPT TO:<alice@example.test>"));
        Assert.StartsWith("354", await Send(writer, reader, "DATA"));
        await writer.WriteAsync("From: bob@remote.test\r\nSubject: Cut\r\n\r\nfirst half\r\n");
        // This half-closes the client's sending side in the middle of DATA, before the terminating
        // ".". The server must end the session without storing the partial message.
        client.Client.Shutdown(SocketShutdown.Send);

        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(MailboxMail.List(_store.Database, _mailbox, null, 10, 0));
    }
}
