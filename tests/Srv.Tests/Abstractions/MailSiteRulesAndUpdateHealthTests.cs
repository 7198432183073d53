using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Sites;

namespace Srv.Tests.Abstractions;

public sealed class MailSiteRulesAndUpdateHealthTests
{
    /// <summary>
    /// Stopped by default, so validation and the go-live check can be tested apart from the running
    /// rule.
    /// </summary>
    private static Site Mail(string hostname, bool verified, SiteState state = SiteState.Stopped) => new()
    {
        Id = "m", Name = "mail", Slug = "mail", DesiredState = state, PtrVerified = verified,
        Workload = new ElvitiaMailWorkload { MailDomain = "a.test", Hostname = hostname },
    };

    [Fact]
    public void RunningIsRefusedOnlyForAnUnverifiedMailSite()
    {
        Assert.Contains("PTR", MailSiteRules.RefuseRunning(Mail("mail.a.test", false, SiteState.Running)));
        Assert.Null(MailSiteRules.RefuseRunning(Mail("mail.a.test", true, SiteState.Running)));
        // A stopped site is not refused even when unverified, yet going live stays blocked until
        // PTR is verified.
        Assert.Null(MailSiteRules.RefuseRunning(Mail("mail.a.test", false)));
        Assert.True(MailSiteRules.IsGoLiveBlocked(Mail("mail.a.test", false)));
    }

    [Fact]
    public void PtrProofCarriesOverOnlyForTheSameHostname_AndAFormCannotClaimIt()
    {
        var stored = Mail("mail.a.test", true);
        // Hostnames compare without case or trailing dot, so "MAIL.a.test." counts as the same
        // host.
        Assert.True(MailSiteRules.PreservePtrVerified(stored, Mail("MAIL.a.test.", false)));
        Assert.False(MailSiteRules.PreservePtrVerified(stored, Mail("smtp.a.test", false)));
        // The proof comes only from the stored site. An incoming site that claims PtrVerified
        // gains nothing.
        Assert.False(MailSiteRules.PreservePtrVerified(Mail("mail.a.test", false), Mail("mail.a.test", true)));
    }

    [Fact]
    public void HostedDomainIsNormalized_AddedOnce_AndMovesAccount()
    {
        var once = MailSiteRules.WithHostedDomain(new ElvitiaMailWorkload(), " Example.COM. ", "acct1");
        Assert.Equal("example.com", Assert.Single(once.HostedDomains).Domain);
        // Adding a domain that is already present for the same account returns the same instance,
        // not a copy.
        Assert.Same(once, MailSiteRules.WithHostedDomain(once, "example.com", "acct1"));
        Assert.Equal("acct2", Assert.Single(MailSiteRules.WithHostedDomain(once, "example.com", "acct2").HostedDomains).AccountId);
    }

    [Fact]
    public void ValidateRefusesABadMailboxDomainAndSecondInstance()
    {
        var site = Mail("mail.a.test", false);
        Assert.Null(MailSiteRules.Validate(site));
        // WithHostedDomain accepts the malformed name here; only Validate refuses it and names it.
        var bad = site with { Workload = MailSiteRules.WithHostedDomain((ElvitiaMailWorkload)site.Workload, "bad_domain", "a") };
        Assert.Contains("bad_domain", MailSiteRules.Validate(bad));
        // More than one instance per node is refused.
        Assert.NotNull(MailSiteRules.Validate(site with { Workload = ((ElvitiaMailWorkload)site.Workload) with { InstancesPerNode = 2 } }));
    }

    [Fact]
    public async Task HealthReportWritesMarkerAndReadsLastVerdict_CancelledWindowReportsNothing()
    {
        var dir = Directory.CreateTempSubdirectory("srv-upd-").FullName;
        try
        {
            // A prior rollback is left in the outcome file, so the returned verdict has a line to
            // grade.
            await File.WriteAllTextAsync(UpdateHealth.OutcomePath(dir, "srvd"), "rolled back 1.2.3 no health report\r\n");
            // A zero wait reports healthy at once and writes the marker for this version.
            var (healthy, verdict) = await UpdateHealth.ReportHealthyAfterAsync(dir, "srvd", "1.2.4", TimeSpan.Zero, default);
            Assert.True(healthy);
            Assert.True(File.Exists(UpdateHealth.MarkerPath(dir, "srvd", "1.2.4")));
            Assert.Equal(VerdictSeverity.Critical, UpdateHealth.Severity(verdict!));
            Assert.Equal(VerdictSeverity.Information, UpdateHealth.Severity("chosen 1.2.4"));

            // A token that is already cancelled ends the one-minute wait at once: no healthy
            // report and no marker.
            var (late, _) = await UpdateHealth.ReportHealthyAfterAsync(dir, "control", "1.2.4", TimeSpan.FromMinutes(1), new CancellationToken(true));
            Assert.False(late);
            Assert.False(File.Exists(UpdateHealth.MarkerPath(dir, "control", "1.2.4")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void StampMismatchNamesTheStampItFinds()
    {
        var dll = typeof(UpdateHealth).Assembly.Location;
        // A path that does not exist yields "missing" rather than an exception.
        Assert.Equal("missing", UpdateHealth.StampMismatch(Path.Combine(Path.GetTempPath(), "none", "srvd.dll"), "1.0.0"));
        var stamp = UpdateHealth.StampMismatch(dll, "0.0.0.1");
        Assert.NotNull(stamp);
        // The stamp returned for a mismatch is the one in the file, so passing it back matches.
        Assert.Null(UpdateHealth.StampMismatch(dll, stamp!));
    }
}
