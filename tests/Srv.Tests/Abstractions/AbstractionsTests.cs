using System.Text.Json;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;

namespace Srv.Tests.Abstractions;

public class AbstractionsTests
{
    [Fact]
    public void SrvVersion_OrdersStamps_AndLeavesHandSetVersionsAlone()
    {
        // Parts compare as numbers, not text: 10 is greater than 9, although "1.10" sorts before
        // "1.9" as a string.
        Assert.True(SrvVersion.Compare("1.10.0", "1.9.3") > 0);
        Assert.True(SrvVersion.IsNewer("2.0", "1.99.99"));
        // A version that is not a stamp is never reported as newer, so a hand-set version is left
        // alone.
        Assert.False(SrvVersion.IsNewer("2.0", "dev-build"));
        Assert.False(SrvVersion.IsStamp("v1.2"));
    }

    [Fact]
    public void BuiltInRoles_GrantWhatPermissionChecksExpect()
    {
        // NormalizeId must map every spelling used below, in either case and with or without the
        // prefix, onto a built-in id. Otherwise Single throws.
        Principal As(string roleId) => new()
        {
            Id = "p", Kind = PrincipalKind.Token, DisplayName = "p",
            ClusterPermissions = Role.BuiltIn.Single(r => r.Id == Role.NormalizeId(roleId)).Permissions,
        };

        Assert.True(As("owner").Can(Permission.ManageUsers | Permission.ManageCluster));
        Assert.True(As("Deployer").Can(Permission.DeploySites | Permission.ControlSites));
        Assert.False(As("deployer").Can(Permission.ManageTokens));
        Assert.True(As("account").Can(Permission.ManageSites | Permission.ManageDomains));
        Assert.False(As("account").Can(Permission.ManageUsers));
        Assert.False(As("role-viewer").Can(Permission.ManageSites));
        Assert.True(As("viewer").Can(Permission.ViewAudit));
    }

    [Fact]
    public void CanForSite_DoesNotCombineClusterAndSiteBits()
    {
        var principal = new Principal
        {
            Id = "u", Kind = PrincipalKind.User, DisplayName = "u",
            ClusterPermissions = Permission.ViewSites,
            SitePermissions = new Dictionary<string, Permission> { ["s1"] = Permission.DeploySites },
        };

        Assert.True(principal.CanForSite("s1", Permission.DeploySites));
        // Site bits are checked on their own. ViewSites is held only cluster-wide, so asking for
        // it together with DeploySites on s1 fails.
        Assert.False(principal.CanForSite("s1", Permission.ViewSites | Permission.DeploySites));
        Assert.False(principal.CanForSite("s2", Permission.DeploySites));
    }

    [Fact]
    public void AnalyticsBatch_RoundTripsThroughTheJsonContext()
    {
        var evt = new RequestEvent(1_700_000_000_000_000, 3, 1, 2, 1500, 1200, 10, 2048, 200,
            HttpMethodCode.Get, RequestOutcome.Completed, RequestFlags.Tls | RequestFlags.Http2, 0xABCDu, 7u);
        var batch = new AnalyticsBatch { NodeId = "n1", SegmentId = "seg-1", Events = [evt], DroppedEvents = 4 };

        var json = JsonSerializer.Serialize(batch, SrvJsonContext.Default.AnalyticsBatch);
        var back = JsonSerializer.Deserialize(json, SrvJsonContext.Default.AnalyticsBatch)!;

        // The outcome enum is written by name, not by number.
        Assert.Contains("\"outcome\":\"Completed\"", json);
        Assert.Equal(evt, Assert.Single(back.Events));
        Assert.Equal(4, back.DroppedEvents);
    }
}
