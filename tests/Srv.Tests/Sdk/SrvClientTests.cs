using System.Net;
using System.Text;
using Elvitia.Srv.Sdk;

namespace Srv.Tests.Sdk;

public class SrvClientTests
{
    /// <summary>
    /// Answers each request with the next canned reply and records its path and query so tests can
    /// check what was sent.
    /// </summary>
    private sealed class Replies(params (HttpStatusCode Status, string Body)[] replies) : HttpMessageHandler
    {
        private int _next;
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.PathAndQuery);
            // Math.Min keeps the index in range, so requests past the end of the list all get the
            // last reply again.
            var (status, body) = replies[Math.Min(_next++, replies.Length - 1)];
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private static SrvClient Client(Replies handler) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:7001/") });

    [Fact]
    public async Task ListSites_ReadsTheSiteList()
    {
        var handler = new Replies((HttpStatusCode.OK,
            """[{"id":"s1","name":"Blog","slug":"blog","workload":{"kind":"static","bundleId":"b1","bundleHash":"h1"}}]"""));

        var sites = await Client(handler).Sites.ListAsync("acct&1");

        Assert.Equal("blog", Assert.Single(sites).Slug);
        // The "&" in the account id must go out escaped as %26, or it would split the query into a
        // second parameter.
        Assert.Equal("/api/v1/sites?account=acct%261", handler.Paths.Single());
    }

    [Fact]
    public async Task ProblemBody_BecomesSrvApiException()
    {
        var handler = new Replies((HttpStatusCode.Forbidden, """{"code":"forbidden","message":"nope"}"""));

        var ex = await Assert.ThrowsAsync<SrvApiException>(() => Client(handler).ServerInfoAsync());

        Assert.True(ex.IsForbidden);
        Assert.Equal("forbidden", ex.Code);
    }

    [Fact]
    public async Task Get_RetriesATransientGatewayError()
    {
        // The first reply is a 503 with an HTML body rather than a JSON problem; the client must
        // retry, so two requests are recorded.
        var handler = new Replies(
            (HttpStatusCode.ServiceUnavailable, "<html>busy</html>"),
            (HttpStatusCode.OK, """{"version":"1.2.3","startedUtc":"2026-01-01T00:00:00Z"}"""));

        var info = await Client(handler).ServerInfoAsync();

        Assert.Equal("1.2.3", info.Version);
        Assert.Equal(2, handler.Paths.Count);
    }
}
