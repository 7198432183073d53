using System.Net.Sockets;
using System.Text;
using DnsClient;
using Elvitia.Mail.Smtp;
using MimeKit;

namespace Elvitia.Mail.Host;

/// <summary>
/// Remote delivery through the outbound proxy: the recipient domain's MX hosts are looked up, an
/// HTTP CONNECT tunnel to mx:25 is opened through the proxy (with the proxy token as a bearer
/// credential), and the message is sent over the tunnel. A 5xx answer is final.
/// </summary>
public sealed class ConnectProxyDelivery(string proxyHost, int proxyPort, string? proxyToken, string? heloName) : ISmtpDelivery
{
    public string ProxyHost { get; } = proxyHost;
    public int ProxyPort { get; } = proxyPort;

    public async Task DeliverAsync(string envelopeFrom, string envelopeTo, MimeMessage message, CancellationToken cancellationToken)
    {
        var domain = envelopeTo[(envelopeTo.LastIndexOf('@') + 1)..];
        var mxHosts = await LookupMxAsync(domain, cancellationToken).ConfigureAwait(false);
        Exception? last = null;
        foreach (var mx in mxHosts)
        {
            var hop = $"to={envelopeTo} via proxy {ProxyHost}:{ProxyPort} mx {mx.Host}";
            MailLog.Info($"outbound {hop} connecting");
            try
            {
                await using var tunnel = await OpenTunnelAsync(ProxyHost, ProxyPort, proxyToken, mx.Host, 25, cancellationToken).ConfigureAwait(false);
                using var client = SmtpClientFactory.CreateForMx(heloName);
                await client.ConnectAsync(tunnel, mx.Host, 25, MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, cancellationToken).ConfigureAwait(false);
                await SmtpClientFactory.SendAsync(client, envelopeFrom, envelopeTo, message, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SmtpPermanentFailureException) { throw; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The next MX is tried; the last failure is reported if none accepts.
                last = new IOException(MailDeliveryError.Format(ex, hop), ex);
            }
        }
        throw last ?? new IOException($"no MX host for {domain}");
    }

    /// <summary>MX hosts by preference; a domain with no MX records is its own mail host (RFC 5321 §5.1).</summary>
    internal static async Task<IReadOnlyList<(string Host, int Preference)>> LookupMxAsync(string domain, CancellationToken cancellationToken)
    {
        var lookup = new LookupClient();
        var answer = await lookup.QueryAsync(domain, QueryType.MX, cancellationToken: cancellationToken).ConfigureAwait(false);
        var mx = answer.Answers.MxRecords()
            .OrderBy(r => r.Preference)
            .Select(r => (Host: r.Exchange.Value.TrimEnd('.'), Preference: (int)r.Preference))
            .Where(r => r.Host.Length > 0)
            .ToList();
        return mx.Count > 0 ? mx : [(domain, 0)];
    }

    /// <summary>Opens a byte stream to host:port through the proxy's HTTP CONNECT.</summary>
    internal static async Task<Stream> OpenTunnelAsync(string proxyHost, int proxyPort, string? token, string host, int port, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(proxyHost.Trim('[', ']'), proxyPort, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        var stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            var request = new StringBuilder()
                .Append($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n");
            if (!string.IsNullOrWhiteSpace(token))
                request.Append($"Proxy-Authorization: Bearer {token}\r\n");
            request.Append("\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()), cancellationToken).ConfigureAwait(false);

            // The reply head is read one byte at a time so no byte of the tunnelled stream is consumed.
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
                    throw new IOException("outbound proxy closed the connection during CONNECT");
                head.Append((char)one[0]);
                if (head.Length > 8192)
                    throw new IOException("outbound proxy reply is too long");
            }
            var status = head.ToString().Split("\r\n")[0];
            var parts = status.Split(' ', 3);
            if (parts.Length < 2 || parts[1] != "200")
                throw new IOException($"outbound proxy refused CONNECT {host}:{port}: {status}");
            return stream;
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
