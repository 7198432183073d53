using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;

namespace Srv.Tests.Data;

public class DataRulesTests
{
    private static Site Static(string bundleId) => new()
    {
        Id = "s1", Name = "s", Slug = "s",
        Workload = new StaticWorkload { BundleId = bundleId, BundleHash = "h" },
    };

    [Fact]
    public void BundleIds_RefuseAnythingButAMintedId()
    {
        Assert.Null(BundleIds.Validate(Static(Guid.NewGuid().ToString("n"))));
        // An empty bundle id passes, as does a Guid in "n" format; a path-like id is refused.
        Assert.Null(BundleIds.Validate(Static("")));
        Assert.NotNull(BundleIds.Validate(Static("../../etc/passwd")));
    }

    [Fact]
    public void LogSiteFilter_TagsMailLines_AndMatchesByIdSlugOrMessage()
    {
        // The "[dmail:post]" prefix sets SiteId to "post".
        var tagged = LogSiteFilter.Tag(new LogEntry { TimestampUtc = default, Level = default, Message = "[dmail:post] queue flushed" });

        Assert.Equal("post", tagged.SiteId);
        Assert.True(LogSiteFilter.Belongs(tagged.SiteId, tagged.Message, "id-1", "post"));
        // With no site id, a match on the slug inside the message is enough.
        Assert.True(LogSiteFilter.Belongs(null, "restarted site post", "id-1", "post"));
        // A different explicit site id excludes the line even when the message names the slug.
        Assert.False(LogSiteFilter.Belongs("other", "restarted site post", "id-1", "post"));
    }
}
