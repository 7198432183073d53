using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data.AlnoVio;

namespace Srv.Tests.AlnoVioStore;

public class AlnoVioSrvStoreTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("srv-alnovio-").FullName;
    /// <summary>
    /// A fixed UTC hour gives the events and the query one known hourly bucket.
    /// </summary>
    private static readonly DateTimeOffset Hour = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
    private AlnoVioSrvStore _store = null!;

    public async Task InitializeAsync()
    {
        _store = new AlnoVioSrvStore(AlnoVioStoreOptions.ForDirectory(_dir));
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private Task<Site?> CreateSiteAsync() => _store.Sites.CreateAsync(new Site
    {
        Id = "s1", Name = "Blog", Slug = "blog",
        Bindings = [new SiteBinding { Host = "blog.test" }],
        Workload = new StaticWorkload { BundleId = "", BundleHash = "h" },
    })!;

    /// <summary>
    /// Timestamps are microseconds since the Unix epoch: milliseconds × 1000. Every event counts
    /// 2,000 response bytes.
    /// </summary>
    private static RequestEvent Event(Site site, int minute, ushort status, uint client) => new(
        Hour.AddMinutes(minute).ToUnixTimeMilliseconds() * 1000, site.RuntimeId, site.Bindings[0].RuntimeId, 1,
        1_000, 800, 100, 2_000, status, HttpMethodCode.Other, RequestOutcome.Completed, default, client, 0);

    private static readonly AnalyticsQuery HourQuery = new() { SiteId = "s1", FromUtc = Hour, ToUtc = Hour.AddHours(1) };

    [Fact]
    public async Task Initialize_SeedsBuiltInRoles_AndSiteRoundTrips()
    {
        var roles = await _store.Access.ListRolesAsync();
        Assert.All(Role.BuiltIn, r => Assert.Contains(roles, s => s.Id == r.Id && s.IsBuiltIn));

        var created = await CreateSiteAsync();
        // The store assigns a positive RuntimeId on create, and the update below must keep it.
        Assert.True(created!.RuntimeId > 0);
        Assert.Equal("blog.test", (await _store.Sites.GetBySlugAsync("blog"))!.Bindings[0].Host);

        await _store.Sites.UpdateAsync(created with { Name = "Journal" });
        var read = await _store.Sites.GetAsync("s1");
        Assert.Equal(("Journal", created.RuntimeId), (read!.Name, read.RuntimeId));

        Assert.True(await _store.Sites.DeleteAsync("s1"));
        Assert.Null(await _store.Sites.GetAsync("s1"));
        Assert.False(await _store.Sites.DeleteAsync("s1"));
    }

    [Fact]
    public async Task IngestedEvents_AreSummarizedByHour_AndReplayIsIgnored()
    {
        var site = (await CreateSiteAsync())!;
        var first = new AnalyticsBatch { NodeId = "n1", SegmentId = "seg-1", Events = [Event(site, 5, 200, 7), Event(site, 40, 503, 7)] };

        Assert.True(await _store.Analytics.IngestAsync(first));
        // The same node and segment again counts as a replay and is refused; a new segment id is
        // accepted.
        Assert.False(await _store.Analytics.IngestAsync(first));
        Assert.True(await _store.Analytics.IngestAsync(new AnalyticsBatch { NodeId = "n1", SegmentId = "seg-2", Events = [Event(site, 41, 404, 9)] }));

        var summary = await _store.Analytics.SummarizeAsync(HourQuery);
        // Three events: 404 is one client error and 503 one server error. Clients 7 and 9 make two
        // unique clients, and 3 × 2,000 gives 6,000 bytes.
        Assert.Equal((3L, 1L, 1L, 2L, 6_000L), (summary!.Requests, summary.ClientErrors, summary.ServerErrors, summary.UniqueClients, summary.ResponseBytes));
        // Minutes 5, 40 and 41 all fall in the one bucket that starts at Hour.
        var bucket = Assert.Single(await _store.Analytics.QueryAsync(HourQuery));
        Assert.Equal(("s1", Hour), (bucket.SiteId, bucket.BucketStartUtc));
    }
}
