using System.Diagnostics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Serves a mail site by running the mail host program (the workload's executable) over the
/// site's mailbox package, on the node its pin names; its HTTP side is proxied like a managed app
/// and its SMTP port is relayed by the lead's <see cref="TcpRelayService"/>.
/// </summary>
public sealed class ElvitiaMailSiteHandler(
    SrvOptions options, SrvRuntime runtime, ChildProcessLauncher launcher, RequestForwarder forwarder,
    HostLogBuffer logs, ILogger<ElvitiaMailSiteHandler> logger)
    : ChildSiteHandler(launcher, forwarder, logs, runtime, logger)
{
    public override bool CanHandle(Site site) => site.Workload is ElvitiaMailWorkload;

    protected override string ReadinessPath(Site site) => ((ElvitiaMailWorkload)site.Workload).ReadinessPath;

    protected override TimeSpan StartupTimeout(Site site) => ((ElvitiaMailWorkload)site.Workload).StartupTimeout;

    protected override ProcessStartInfo? Prepare(Site site, ConfigSnapshot snapshot, int port, out string? bundleId, out string? error)
    {
        var workload = (ElvitiaMailWorkload)site.Workload;
        bundleId = string.IsNullOrEmpty(workload.MailboxPackageId) ? null : workload.MailboxPackageId;
        if (!File.Exists(workload.ExecutablePath))
        {
            error = $"The mail host program is not installed at '{workload.ExecutablePath}'.";
            return null;
        }
        var directory = workload.UsesPackages
            ? Path.Combine(options.ResolveBundleDirectory(), workload.MailboxPackageId)
            : Path.GetFullPath(workload.MailboxPath, options.StateDirectory);
        if (!Directory.Exists(directory))
        {
            error = "Mailbox package not downloaded.";
            return null;
        }
        error = null;
        return new ProcessStartInfo(workload.ExecutablePath) { WorkingDirectory = directory };
    }
}
