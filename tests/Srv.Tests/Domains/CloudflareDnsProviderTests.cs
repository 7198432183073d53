using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Domains;
using Elvitia.Srv.Domains.Cloudflare;
using Microsoft.Extensions.Logging.Abstractions;

namespace Srv.Tests.Domains;

public class CloudflareDnsProviderTests
{
    /// <summary>
    /// Zone lookup reply shared by the tests: one zone, id z1, for example.test.
    /// </summary>
    private const string Zones = """{"success":true,"result":[{"id":"z1","name":"example.test"}]}""";

    private static CloudflareDnsProvider Provider(LoopbackApi api, string? token = "cf-token") =>
        new(api.Client(), LoopbackApi.StoreWithSecrets(token is null ? [] : new() { ["cloudflare/api-token"] = token }),
            NullLogger<CloudflareDnsProvider>.Instance);

    [Fact]
    public async Task ListsAndCreatesRecords_AgainstTheApi()
    {
        // A GET filtered by type A finds nothing, so the upsert must create. An unfiltered GET
        // returns one MX record. A POST is answered only if the body holds the full name and the
        // content. Every other request gets 400, so a stray call fails the test.
        using var api = new LoopbackApi((request, body) => request.Url!.AbsolutePath switch
        {
            "/client/v4/zones" => (200, Zones),
            "/client/v4/zones/z1/dns_records" when request.HttpMethod == "GET" && request.QueryString["type"] == "A" => (200, """{"success":true,"result":[]}"""),
            "/client/v4/zones/z1/dns_records" when request.HttpMethod == "GET" =>
                (200, """{"success":true,"result":[{"id":"r0","type":"MX","name":"example.test","content":"mx.example.test","ttl":300,"priority":5}]}"""),
            "/client/v4/zones/z1/dns_records" when request.HttpMethod == "POST" && body.Contains("\"name\":\"www.example.test\"") && body.Contains("\"content\":\"127.0.0.1\"") =>
                (200, """{"success":true,"result":{"id":"r1","type":"A","name":"www.example.test","content":"127.0.0.1","ttl":300}}"""),
            _ => (400, """{"success":false,"errors":[{"code":1,"message":"unexpected request"}]}"""),
        });
        var provider = Provider(api);

        // The zone is given in mixed case with a trailing dot and must still match example.test.
        var listed = Assert.Single(await provider.ListAsync("Example.test."));
        var created = await provider.UpsertAsync("example.test", new DnsRecord { Name = "www", Type = DnsRecordType.A, Value = "127.0.0.1" });

        Assert.Equal((DnsRecordType.MX, 5), (listed.Type, listed.Priority));
        Assert.Equal("r1", created.Id);
        Assert.All(api.Requests, r => Assert.Equal("Bearer cf-token", r.Auth));
        // Two calls cause only one zone lookup, so this provider instance reuses the zone id.
        Assert.Equal(1, api.Requests.Count(r => r.PathAndQuery.StartsWith("/client/v4/zones?name=")));
    }

    [Fact]
    public async Task UpsertingAVerificationTxt_KeepsTheSpfRecordOnTheApex()
    {
        // The apex already holds an SPF TXT record. Adding a verification TXT must POST a new
        // record, not overwrite that one.
        using var api = new LoopbackApi((request, body) => request.Url!.AbsolutePath switch
        {
            "/client/v4/zones" => (200, Zones),
            "/client/v4/zones/z1/dns_records" when request.HttpMethod == "GET" =>
                (200, """{"success":true,"result":[{"id":"spf","type":"TXT","name":"example.test","content":"\"v=spf1 mx -all\"","ttl":300}]}"""),
            "/client/v4/zones/z1/dns_records" when request.HttpMethod == "POST" =>
                (200, """{"success":true,"result":{"id":"r2","type":"TXT","name":"example.test","content":"verify-123","ttl":300}}"""),
            _ => (400, """{"success":false,"errors":[{"code":1,"message":"unexpected request"}]}"""),
        });

        var created = await Provider(api).UpsertAsync("example.test", new DnsRecord { Name = "@", Type = DnsRecordType.TXT, Value = "verify-123" });

        Assert.Equal("r2", created.Id);
        Assert.DoesNotContain(api.Requests, r => r.PathAndQuery.Contains("/dns_records/spf"));
    }

    [Fact]
    public async Task FailureEnvelope_AndMissingToken_BecomeProviderErrors()
    {
        // Every request, whatever it is, is answered with 403 and a failure envelope.
        using var api = new LoopbackApi((_, _) => (403, """{"success":false,"errors":[{"code":9109,"message":"Invalid access token"}]}"""));

        var refused = await Assert.ThrowsAsync<DnsProviderException>(() => Provider(api).ListAsync("example.test"));
        var unset = await Assert.ThrowsAsync<DnsProviderException>(() => Provider(api, token: null).ListAsync("example.test"));

        // The envelope's code and message become "code: message".
        Assert.Equal("9109: Invalid access token", refused.Message);
        Assert.Contains("No Cloudflare API token", unset.Message);
        // Without a token no request is sent, so only the first provider reached the API.
        Assert.Single(api.Requests);
    }

    [Fact]
    public async Task Registry_FindsTheConfiguredProvider()
    {
        // The API returns 500 to everything, so a provider counts as configured when it has a
        // token, not after a successful call.
        using var api = new LoopbackApi((_, _) => (500, "{}"));

        Assert.Null(await new DnsProviderRegistry([Provider(api, token: null)]).FindConfiguredAsync());
        var registry = new DnsProviderRegistry([Provider(api)]);
        Assert.Same(registry.All[0], await registry.FindConfiguredAsync());
        Assert.Same(registry.All[0], registry.Find("Cloudflare"));
    }
}
