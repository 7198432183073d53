using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Elvitia.Mail.Host;
using Elvitia.Mail.Store;
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Builder;
using MimeKit;

namespace Mail.Tests.Host;

/// <summary>The mail host (007) started in-process on loopback ports with a temp mailbox directory.</summary>
public sealed class MailHostFixture : IAsyncLifetime
{
    public const string AdminSecret = "host-test-admin-secret";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailhost-" + Guid.NewGuid().ToString("N"));
    private MailboxStore _store = null!;
    private WebApplication _app = null!;

    public int SmtpPort { get; private set; }
    public HttpClient Http { get; private set; } = null!;
    public FakeOrc Orc { get; } = new();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        var tokens = Path.Combine(_dir, "tokens.txt");
        await File.WriteAllTextAsync(tokens, $"# secret principal role\n{AdminSecret} root@example.test admin\n");
        var httpPort = FreePort();
        SmtpPort = FreePort();
        var options = CommandLine.Parse(["serve", Path.Combine(_dir, "box"), "--port", httpPort.ToString(),
            "--smtp-port", SmtpPort.ToString(), "--mail-domain", "example.test", "--tokens", tokens, "--hostname", "localhost"]);
        _store = await MailboxStore.OpenAsync(options.MailboxDirectory);
        _app = MailApplication.Build(options, _store, Orc);
        await _app.StartAsync();
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}") };
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _store.DisposeAsync();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Admin creates a personal mailbox and mints its token.</summary>
    public async Task<(string Id, string Token)> CreateMailboxAsync(string localPart)
    {
        using var create = Request(HttpMethod.Post, "/v1/users", AdminSecret,
            new { kind = "personal", localPart, principal = localPart + "@example.test" });
        var created = await Http.SendAsync(create);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        using var mint = Request(HttpMethod.Post, $"/v1/users/{id}/tokens", AdminSecret);
        var minted = await Http.SendAsync(mint);
        Assert.Equal(HttpStatusCode.Created, minted.StatusCode);
        return (id, (await minted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!);
    }

    public static HttpRequestMessage Request(HttpMethod method, string path, string? token, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        return request;
    }

    public async Task<JsonElement> GetJsonAsync(string path, string token)
    {
        using var request = Request(HttpMethod.Get, path, token);
        var response = await Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}

/// <summary>Sign-in service handed to the host: any code "123456" verifies as an account owner.</summary>
public sealed class FakeOrc : IOrcLogin
{
    public Task SendCodeAsync(string emailOrPhone, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<OrcIdentity> VerifyCodeAsync(string emailOrPhone, string code, CancellationToken cancellationToken = default) =>
        code == "123456"
            ? Task.FromResult(new OrcIdentity(emailOrPhone, "acct-1", "Owner", "client-key"))
            : throw new InvalidOperationException("That verification code is not valid.");
}

public sealed class MailHostTests(MailHostFixture host) : IClassFixture<MailHostFixture>
{
    [Fact]
    public async Task Health_reports_the_smtp_port_and_a_non_fqdn_helo()
    {
        var health = await host.Http.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal(host.SmtpPort, health.GetProperty("smtpPort").GetInt32());
        // "localhost" is no FQDN; with no delivery route the host still reports ok.
        Assert.False(health.GetProperty("outboundHeloValid").GetBoolean());
    }

    [Fact]
    public async Task Mail_sent_over_smtp_is_listed_and_its_body_reads_back()
    {
        var (_, token) = await host.CreateMailboxAsync("ada");
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Carol", "carol@elsewhere.test"));
        message.To.Add(new MailboxAddress("Ada", "ada@example.test"));
        message.Subject = "Hello Ada";
        message.Body = new TextPart("plain") { Text = "Body over SMTP." };
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("127.0.0.1", host.SmtpPort, MailKit.Security.SecureSocketOptions.None);
            await smtp.SendAsync(message);
            await smtp.DisconnectAsync(true);
        }

        var list = await host.GetJsonAsync("/v1/me/messages", token);
        var item = Assert.Single(list.GetProperty("items").EnumerateArray());
        Assert.Equal("Hello Ada", item.GetProperty("subject").GetString());
        var body = await host.GetJsonAsync($"/v1/me/messages/{item.GetProperty("id").GetString()}/body", token);
        Assert.Contains("Body over SMTP.", body.GetProperty("content").GetString());
    }

    [Fact]
    public async Task SendMail_reaches_a_local_mailbox_after_a_drain_tick_and_remote_mail_stays_deferred()
    {
        var (_, sender) = await host.CreateMailboxAsync("sam");
        var (_, receiver) = await host.CreateMailboxAsync("rita");
        using var send = MailHostFixture.Request(HttpMethod.Post, "/v1/me/sendMail", sender, new
        {
            message = new
            {
                subject = "Local hop",
                body = new { contentType = "text", content = "hi" },
                toRecipients = new[] { new { address = "rita@example.test" }, new { address = "far@remote.test" } },
            },
        });
        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.SendAsync(send)).StatusCode);

        JsonElement inbox = default;
        for (var i = 0; i < 40; i++)
        {
            inbox = await host.GetJsonAsync("/v1/me/messages", receiver);
            if (inbox.GetProperty("items").GetArrayLength() > 0) break;
            await Task.Delay(500);
        }
        Assert.Equal("Local hop", Assert.Single(inbox.GetProperty("items").EnumerateArray()).GetProperty("subject").GetString());

        JsonElement remote = default;
        for (var i = 0; i < 40 && remote.ValueKind != JsonValueKind.Object; i++)
        {
            var outbound = await host.GetJsonAsync("/v1/admin/outbound", MailHostFixture.AdminSecret);
            remote = outbound.GetProperty("pending").EnumerateArray()
                .FirstOrDefault(p => p.GetProperty("to").GetString() == "far@remote.test" && p.GetProperty("state").GetString() == "deferred");
            if (remote.ValueKind != JsonValueKind.Object) await Task.Delay(500);
        }
        Assert.Equal(JsonValueKind.Object, remote.ValueKind);
        Assert.Contains("No outbound SMTP path", remote.GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task Unknown_token_is_refused_with_401_and_an_empty_mailbox_name_with_400()
    {
        using var request = MailHostFixture.Request(HttpMethod.Get, "/v1/me/messages", "dma_not-a-token");
        var response = await host.Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("unauthorized", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());

        var (_, token) = await host.CreateMailboxAsync("asker");
        var users = (await host.GetJsonAsync("/v1/users", MailHostFixture.AdminSecret)).GetProperty("items").GetArrayLength();
        foreach (var (path, secret) in new[] { ("/v1/users", MailHostFixture.AdminSecret), ("/v1/mailbox-requests", token) })
        {
            using var empty = MailHostFixture.Request(HttpMethod.Post, path, secret, new { kind = "personal", localPart = "", principal = "p@example.test" });
            var refused = await host.Http.SendAsync(empty);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("localPart", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
        Assert.Equal(users, (await host.GetJsonAsync("/v1/users", MailHostFixture.AdminSecret)).GetProperty("items").GetArrayLength());
        Assert.Empty((await host.GetJsonAsync("/v1/mailbox-requests", MailHostFixture.AdminSecret)).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Console_sign_in_cookie_authenticates_the_api()
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "owner@example.test", ["code"] = "123456" });
        var verified = await host.Http.PostAsync("/admin/verify", form);
        Assert.Equal(HttpStatusCode.Redirect, verified.StatusCode);
        var cookie = verified.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("lanlavia_token=")).Split(';')[0];

        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/tokens");
        request.Headers.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task A_domain_registered_by_another_account_stays_with_that_account()
    {
        using (var claim = MailHostFixture.Request(HttpMethod.Put, "/v1/domains", MailHostFixture.AdminSecret, new { domain = "other.test", accountId = "acct-2" }))
            Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(claim)).StatusCode);
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "owner@example.test", ["code"] = "123456" });
            var verified = await host.Http.PostAsync("/admin/verify", form);
            var cookie = verified.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("lanlavia_token=")).Split(';')[0];

            using var add = new HttpRequestMessage(HttpMethod.Post, "/admin/domains/add") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["domain"] = "other.test" }) };
            add.Headers.Add("Cookie", cookie);
            Assert.Contains("error=", (await host.Http.SendAsync(add)).Headers.Location!.OriginalString);
            using var put = MailHostFixture.Request(HttpMethod.Put, "/v1/domains", null, new { domain = "other.test", accountId = "" });
            put.Headers.Add("Cookie", cookie);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(put)).StatusCode);

            var domains = await host.GetJsonAsync("/v1/domains", MailHostFixture.AdminSecret);
            Assert.Equal("acct-2", Assert.Single(domains.GetProperty("items").EnumerateArray()).GetProperty("accountId").GetString());
        }
        finally
        {
            using var release = MailHostFixture.Request(HttpMethod.Delete, "/v1/domains/other.test", MailHostFixture.AdminSecret);
            await host.Http.SendAsync(release);
        }
    }

    [Fact]
    public async Task A_minted_mailbox_token_is_shown_once_and_kept_out_of_the_url()
    {
        var (id, _) = await host.CreateMailboxAsync("minty");
        using var mint = MailHostFixture.Request(HttpMethod.Post, $"/admin/mailboxes/{id}/token", MailHostFixture.AdminSecret);
        var minted = await host.Http.SendAsync(mint);
        Assert.Equal(HttpStatusCode.Redirect, minted.StatusCode);
        Assert.Equal($"/admin/mailboxes/{id}", minted.Headers.Location!.OriginalString);
        var cookie = minted.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("lanlavia_minted=")).Split(';')[0];
        var token = Uri.UnescapeDataString(cookie["lanlavia_minted=".Length..]);

        using var page = MailHostFixture.Request(HttpMethod.Get, $"/admin/mailboxes/{id}", MailHostFixture.AdminSecret);
        page.Headers.Add("Cookie", cookie);
        var shown = await host.Http.SendAsync(page);
        Assert.Contains("New PAT (shown once): " + token, await shown.Content.ReadAsStringAsync());
        Assert.Contains(shown.Headers.GetValues("Set-Cookie"), c => c.StartsWith("lanlavia_minted=;"));
        Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(MailHostFixture.Request(HttpMethod.Get, "/v1/me/messages", token))).StatusCode);
    }

    [Fact]
    public async Task A_reader_of_a_bot_mailbox_cannot_send_as_it()
    {
        var (_, reader) = await host.CreateMailboxAsync("reed");
        using var create = MailHostFixture.Request(HttpMethod.Post, "/v1/users", MailHostFixture.AdminSecret,
            new { kind = "bot", localPart = "helper", principal = "bot:helper" });
        var bot = (await (await host.Http.SendAsync(create)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        using (var members = MailHostFixture.Request(HttpMethod.Put, $"/v1/users/{bot}/members", MailHostFixture.AdminSecret,
            new[] { new { principal = "bot:helper", access = "owner" }, new { principal = "reed@example.test", access = "reader" } }))
            Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(members)).StatusCode);
        using (var allow = MailHostFixture.Request(HttpMethod.Put, $"/v1/mailboxes/{bot}/allowlist", MailHostFixture.AdminSecret, new { addresses = new[] { "reed@example.test" } }))
            Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(allow)).StatusCode);

        using var send = MailHostFixture.Request(HttpMethod.Post, $"/v1/mailboxes/{bot}/sendMail", reader, new
        {
            message = new { subject = "As the bot", body = new { contentType = "text", content = "hi" }, toRecipients = new[] { new { address = "reed@example.test" } } },
        });
        var refused = await host.Http.SendAsync(send);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("send_not_permitted", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(MailHostFixture.Request(HttpMethod.Get, $"/v1/mailboxes/{bot}/mailFolders", reader))).StatusCode);
    }

    [Fact]
    public async Task Personal_attachment_routes_bind_without_a_mailbox_id()
    {
        var (_, token) = await host.CreateMailboxAsync("att");
        using var request = MailHostFixture.Request(HttpMethod.Get, "/v1/me/messages/missing/attachments", token);
        var response = await host.Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public void Serve_refuses_unknown_options_and_needs_a_port()
    {
        Assert.Throws<ArgumentException>(() => CommandLine.Parse(["serve", "dir", "--port", "1", "--mail-domain", "a.test", "--bogus", "x"]));
        Assert.Throws<ArgumentException>(() => CommandLine.Parse(["serve", "dir", "--mail-domain", "a.test"]));
    }
}
