/*
 * Ties a supplied inbound SMTP server to the host's lifetime: starting does nothing, and stopping
 * disposes the server.
 */
using Elvitia.Mail.Smtp;
using Microsoft.Extensions.Hosting;

namespace Elvitia.Mail.Host;

internal sealed class InboundSmtpService(InboundSmtpServer server) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken) =>
        await server.DisposeAsync().ConfigureAwait(false);
}
