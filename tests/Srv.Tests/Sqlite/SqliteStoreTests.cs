using System.Text;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data.Sqlite;

namespace Srv.Tests.Sqlite;

public class SqliteStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("srv-sqlite-").FullName;
    /// <summary>
    /// A fixed hour start, so events placed at minute offsets all fall in one hour bucket.
    /// </summary>
    private static readonly DateTimeOffset Hour = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);

    public void Dispose()
    {
        // Pooled connections keep srv.db open; clearing the pools first lets the directory delete
        // succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<(SqliteAnalyticsStore Analytics, Site Site)> OpenAsync()
    {
        var store = new SqliteSrvStore(Path.Combine(_dir, "srv.db"));
        await store.InitializeAsync();
        var site = await store.Sites.CreateAsync(new Site
        {
            Id = "s1", Name = "Blog", Slug = "blog",
            Bindings = [new SiteBinding { Host = "blog.test" }],
            Workload = new StaticWorkload { BundleId = "", BundleHash = "h" },
        });
        return (new SqliteAnalyticsStore(store), site!);
    }

    private static RequestEvent Event(Site site, int minute, ushort status, uint client) => new(
        Hour.AddMinutes(minute).ToUnixTimeMilliseconds() * 1000, site.RuntimeId, site.Bindings[0].RuntimeId, 1,
        1_000, 800, 100, 2_000, status, HttpMethodCode.Other, RequestOutcome.Completed, default, client, 0);

    private static AnalyticsBatch Batch(string segment, params RequestEvent[] events) =>
        new() { NodeId = "n1", SegmentId = segment, Events = events };

    private static readonly AnalyticsQuery HourQuery = new() { SiteId = "s1", FromUtc = Hour, ToUtc = Hour.AddHours(1) };

    [Fact]
    public async Task IngestedEvents_AreSummarizedByHour()
    {
        var (analytics, site) = await OpenAsync();

        Assert.True(await analytics.IngestAsync(Batch("seg-1", Event(site, 5, 200, 7), Event(site, 40, 503, 7))));
        Assert.True(await analytics.IngestAsync(Batch("seg-2", Event(site, 41, 404, 9))));

        var summary = await analytics.SummarizeAsync(HourQuery);
        Assert.NotNull(summary);
        // Three events: the 404 is the one client error and the 503 the one server error. Clients
        // 7 and 9 give 2 unique clients, and 3 × 2 000 = 6 000 response bytes.
        Assert.Equal((3L, 1L, 1L, 2L, 6_000L), (summary.Requests, summary.ClientErrors, summary.ServerErrors, summary.UniqueClients, summary.ResponseBytes));
        Assert.Equal("s1", Assert.Single(await analytics.QueryAsync(HourQuery)).SiteId);
    }

    [Fact]
    public async Task ReplayedSegment_IsNotCountedTwice()
    {
        var (analytics, site) = await OpenAsync();
        var batch = Batch("seg-1", Event(site, 5, 200, 7));

        Assert.True(await analytics.IngestAsync(batch));
        // Ingesting the same segment id again returns false and adds nothing, so a replayed batch
        // counts once.
        Assert.False(await analytics.IngestAsync(batch));

        Assert.Equal(1, (await analytics.SummarizeAsync(HourQuery))!.Requests);
    }

    [Fact]
    public async Task DroppedEvents_CountInFullAtEachGranularity()
    {
        var (analytics, site) = await OpenAsync();

        // One event plus 6 reported drops must come out as exactly 6 dropped events in the hour
        // summary.
        Assert.True(await analytics.IngestAsync(Batch("seg-1", Event(site, 5, 200, 7)) with { DroppedEvents = 6 }));

        Assert.Equal(6, (await analytics.SummarizeAsync(HourQuery))!.DroppedEvents);
    }

    [Fact]
    public async Task LogQuery_ForASiteThatCannotBeResolved_KeepsTheSiteFilter()
    {
        await OpenAsync();
        // A second store on the same file. "retired" is no known site, yet the query must still
        // filter on it rather than return every entry.
        var logs = new SqliteLogStore(new SqliteSrvStore(Path.Combine(_dir, "srv.db")));
        await logs.AppendAsync(
        [
            new LogEntry { TimestampUtc = Hour, Level = LogLevel.Information, SiteId = "s1", Message = "served" },
            new LogEntry { TimestampUtc = Hour, Level = LogLevel.Information, SiteId = "retired", Message = "stopped" },
        ]);

        Assert.Equal("stopped", Assert.Single(await logs.QueryAsync(new LogQuery { SiteId = "retired" })).Message);
    }

    [Fact]
    public void ProtectedSecret_UnprotectsUnderTheReusedKeyFile()
    {
        var keyPath = Path.Combine(_dir, "keys", "secrets.key");
        // The key file sits in a "keys" subdirectory. A second protector built from the same path
        // must open what the first one sealed.
        var sealedSecret = AesGcmSecretProtector.FromFile(keyPath).Protect(Encoding.UTF8.GetBytes("api-token"));

        Assert.DoesNotContain("api-token", Encoding.UTF8.GetString(sealedSecret));
        Assert.Equal("api-token", Encoding.UTF8.GetString(AesGcmSecretProtector.FromFile(keyPath).Unprotect(sealedSecret)));
    }
}
