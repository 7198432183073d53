using Elvitia.Srv.Core.Membership;

namespace Elvitia.Srv.Host.Lead;

/// <summary>Ages out members that stopped heartbeating, once per heartbeat interval.</summary>
public sealed class MembershipSweepService(SrvOptions options, SrvRuntime runtime, NodeRegistry registry) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Sweeping is a lead's job; any other role ends the service at once.
        if (!options.IsLead)
        {
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            // Delay first, so no sweep runs at start, and the interval follows the snapshot in
            // force.
            await Task.Delay(runtime.Snapshot.Cluster.HeartbeatInterval, stoppingToken).ConfigureAwait(false);
            registry.Sweep();
        }
    }
}
