using System.Net;
using System.Net.Sockets;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Core.Membership;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// On the lead, relays a mail site's public SMTP port (<see cref="ElvitiaMailWorkload.SmtpPort"/>,
/// when its bind is <c>publicOnLead</c>) to the node that advertises the site's SMTP listener in
/// its heartbeat.
/// </summary>
public sealed class TcpRelayService(SrvRuntime runtime, NodeRegistry registry, ILogger<TcpRelayService> logger) : BackgroundService
{
    /// <summary>
    /// Keyed by port. Only Reconcile and the shutdown cleanup touch it, and both run on the single
    /// ExecuteAsync loop.
    /// </summary>
    private readonly Dictionary<int, TcpListener> _listeners = [];

    /// <summary>Whether every relay port asked for is bound.</summary>
    public bool TcpRelayBound { get; private set; }

    /// <summary>Why the last bind failed; null when it did not.</summary>
    public string? LastError { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Reconcile(stoppingToken);
                // Polled every five seconds. A port that failed to bind is not recorded, so it is
                // retried on the next pass.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
            }
        }
        finally
        {
            foreach (var listener in _listeners.Values)
            {
                listener.Stop();
            }
        }
    }

    private void Reconcile(CancellationToken stoppingToken)
    {
        // Only non-stopped mail sites asking for a public lead port. Sites sharing a port share
        // one listener, which relays to the first of them in snapshot order.
        var wanted = runtime.Snapshot.Sites
            .Where(s => s.Workload is ElvitiaMailWorkload { SmtpBind: "publicOnLead", SmtpPort: > 0 } && s.DesiredState != SiteState.Stopped)
            .GroupBy(s => ((ElvitiaMailWorkload)s.Workload).SmtpPort)
            .ToDictionary(g => g.Key, g => g.First().Id);
        // Ports no longer wanted are closed first, and stopping a listener ends its accept loop.
        foreach (var port in _listeners.Keys.Where(p => !wanted.ContainsKey(p)).ToList())
        {
            _listeners[port].Stop();
            _listeners.Remove(port);
        }
        var bound = true;
        foreach (var (port, siteId) in wanted)
        {
            if (_listeners.ContainsKey(port))
            {
                continue;
            }
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listeners[port] = listener;
                _ = AcceptAsync(listener, siteId, stoppingToken);
                // Cleared by any successful bind, even if another port failed in the same pass.
                LastError = null;
            }
            catch (SocketException ex)
            {
                bound = false;
                LastError = $"port {port}: {ex.Message}";
                logger.LogWarning("Cannot relay SMTP port {Port}: {Message}", port, ex.Message);
            }
        }
        // False when nothing is wanted, as well as when any bind failed.
        TcpRelayBound = bound && wanted.Count > 0;
    }

    private async Task AcceptAsync(TcpListener listener, string siteId, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Stopping the listener surfaces here as ObjectDisposedException or
                // SocketException, which ends the loop.
                client = await listener.AcceptTcpClientAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            // Each connection runs on its own and is not awaited.
            _ = RelayAsync(client, siteId, stoppingToken);
        }
    }

    private async Task RelayAsync(TcpClient client, string siteId, CancellationToken stoppingToken)
    {
        using (client)
        {
            // The target is chosen per connection: the first node whose heartbeat advertises an
            // SMTP port for this site. With none, the client is closed straight away.
            var target = registry.Describe()
                .Select(node => (node, status: registry.SitesOn(node.Id).FirstOrDefault(s => s.SiteId == siteId && s.AdvertisedSmtpPort is > 0)))
                .FirstOrDefault(t => t.status is not null);
            if (target.status is null)
            {
                return;
            }
            using var upstream = new TcpClient();
            try
            {
                await upstream.ConnectAsync(target.node.Endpoint.Host, target.status.AdvertisedSmtpPort!.Value, stoppingToken).ConfigureAwait(false);
                var a = client.GetStream();
                var b = upstream.GetStream();
                // Ends when either direction finishes; disposing both clients then cuts off the
                // other copy.
                await Task.WhenAny(a.CopyToAsync(b, stoppingToken), b.CopyToAsync(a, stoppingToken)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
            {
                logger.LogDebug("SMTP relay for {Site} ended: {Message}", siteId, ex.Message);
            }
        }
    }
}
