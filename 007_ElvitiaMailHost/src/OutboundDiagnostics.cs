using System.Text;
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host;

/// <summary>
/// Admin views of outbound delivery: <c>GET /v1/admin/outbound</c> (EHLO name, retry policy, queue)
/// and <c>POST /v1/admin/outbound/probe</c> (per MX: CONNECT through the proxy, banner, EHLO, QUIT;
/// never MAIL/RCPT/DATA).
/// </summary>
internal static class OutboundDiagnostics
{
    /// <summary>
    /// Caps the pending and bounce lists separately. Counts still cover every row.
    /// </summary>
    private const int ListLimit = 50;

    public static void Map(WebApplication app, MailboxStore store, OutboundRuntime runtime)
    {
        app.MapGet("/v1/admin/outbound", (HttpContext context) =>
        {
            if (!MailConsole.IsAdmin(context))
                return MailApi.Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Admin required.");

            // The whole queue is read into memory, so QueueCounts reflects every state.
            var rows = MailSql.Query(store.Database,
                "SELECT id, envelope_to, envelope_from, state, attempts, created_utc, next_attempt, last_error, updated_utc FROM send_queue")
                .Rows.Select(r => (Item: new OutboundQueueItemDto
                {
                    Id = r[0].AsString,
                    To = r[1].AsString,
                    From = r[2].AsString,
                    State = r[3].AsString,
                    Attempts = (int)r[4].AsInt64,
                    CreatedUtc = r[5].AsString,
                    NextAttemptUtc = r[6].AsString,
                    LastError = r[7].IsNullLike ? null : r[7].AsString,
                }, Updated: r[8].AsString)).ToList();

            var drainer = runtime.Drainer;
            return Results.Json(new OutboundStatusResponse
            {
                HeloName = runtime.HeloName ?? "",
                HeloValid = runtime.HeloName is not null,
                ReportingMta = drainer.ReportingMta,
                Path = DescribePath(drainer.Delivery),
                BackoffMinutes = Enumerable.Range(1, 7).Select(a => (int)QueueDrainer.Backoff(a).TotalMinutes).ToList(),
                MaxAgeHours = QueueDrainer.MaxAge.TotalHours,
                MaxAttempts = QueueDrainer.MaxAttempts,
                DelayNoticeAfterHours = QueueDrainer.DelayNoticeAfter.TotalHours,
                QueueCounts = rows.GroupBy(r => r.Item.State).ToDictionary(g => g.Key, g => g.Count()),
                Pending = rows.Where(r => r.Item.State is "queued" or "deferred")
                    .OrderBy(r => r.Item.NextAttemptUtc, StringComparer.Ordinal).Take(ListLimit).Select(r => r.Item).ToList(),
                RecentBounces = rows.Where(r => r.Item.State == "bounced")
                    .OrderByDescending(r => r.Updated, StringComparer.Ordinal).Take(ListLimit).Select(r => r.Item).ToList(),
            }, MailJsonContext.Default.OutboundStatusResponse);
        });

        app.MapPost("/v1/admin/outbound/probe", async (HttpContext context, OutboundProbeRequest body) =>
        {
            if (!MailConsole.IsAdmin(context))
                return MailApi.Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Admin required.");
            // Probing needs the proxy's host, port and token, so it is only offered when delivery
            // goes through a proxy.
            if (runtime.Drainer.Delivery is not ConnectProxyDelivery proxy)
                return MailApi.Problem(context, StatusCodes.Status409Conflict, "no_outbound_proxy", "No outbound proxy is configured.");
            var domain = MailDomains.Normalize(body.Domain);
            if (domain is null)
                return MailApi.Problem(context, StatusCodes.Status400BadRequest, "invalid_domain", "domain is required.");

            // Falls back to the reporting MTA name when no EHLO name is set.
            var helo = runtime.HeloName ?? runtime.Drainer.ReportingMta;
            var results = new List<OutboundProbeMx>();
            IReadOnlyList<(string Host, int Preference)> mxHosts;
            try
            {
                mxHosts = await ConnectProxyDelivery.LookupMxAsync(domain, context.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed MX lookup still returns the response, with an empty MX list and the
                // error, not an HTTP error.
                return Results.Json(new OutboundProbeResponse
                {
                    Domain = domain, HeloName = helo, Mx = results, Error = ex.GetBaseException().Message,
                }, MailJsonContext.Default.OutboundProbeResponse);
            }
            // Hosts are probed one after another, in preference order, each with its own time
            // limit.
            foreach (var (host, preference) in mxHosts)
                results.Add(await ProbeOneAsync(proxy, runtime.ProxyToken, host, preference, helo, context.RequestAborted).ConfigureAwait(false));

            return Results.Json(new OutboundProbeResponse { Domain = domain, HeloName = helo, Mx = results },
                MailJsonContext.Default.OutboundProbeResponse);
        });
    }

    /// <summary>
    /// Any delivery other than the proxy is described as direct. Null means no outbound delivery at
    /// all.
    /// </summary>
    private static string DescribePath(ISmtpDelivery? delivery) => delivery switch
    {
        ConnectProxyDelivery proxy => $"proxy {proxy.ProxyHost}:{proxy.ProxyPort}",
        null => "none",
        _ => "direct",
    };

    private static async Task<OutboundProbeMx> ProbeOneAsync(ConnectProxyDelivery proxy, string? token, string host, int preference,
        string helo, CancellationToken cancellationToken)
    {
        string? banner = null, ehlo = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Twenty seconds bound the whole probe of one host: tunnel, banner, EHLO and QUIT.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await using var stream = await ConnectProxyDelivery.OpenTunnelAsync(proxy.ProxyHost, proxy.ProxyPort, token, host, 25, timeout.Token)
                .ConfigureAwait(false);
            banner = await ReadReplyAsync(stream, timeout.Token).ConfigureAwait(false);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"EHLO {helo}\r\n"), timeout.Token).ConfigureAwait(false);
            ehlo = await ReadReplyAsync(stream, timeout.Token).ConfigureAwait(false);
            // QUIT is sent and its reply read so the MX sees an orderly close. Nothing beyond EHLO
            // is ever sent.
            await stream.WriteAsync("QUIT\r\n"u8.ToArray(), timeout.Token).ConfigureAwait(false);
            await ReadReplyAsync(stream, timeout.Token).ConfigureAwait(false);
            return new OutboundProbeMx { Host = host, Preference = preference, Connected = true, Banner = banner, Ehlo = ehlo };
        }
        catch (Exception ex)
        {
            // A banner means the tunnel reached the MX, so Connected stays true even when a later
            // step failed.
            return new OutboundProbeMx
            {
                Host = host, Preference = preference, Connected = banner is not null, Banner = banner, Ehlo = ehlo,
                Error = ex.GetBaseException().Message,
            };
        }
    }

    /// <summary>Reads one SMTP reply, all of its continuation lines ("250-") up to the last ("250 ").</summary>
    private static async Task<string> ReadReplyAsync(Stream stream, CancellationToken cancellationToken)
    {
        var reply = new StringBuilder();
        var line = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
                throw new IOException("connection closed before the reply ended");
            // CR is dropped and LF ends a line. Each byte becomes one char, so only ASCII replies
            // read faithfully.
            if (one[0] != '\n')
            {
                if (one[0] != '\r') line.Append((char)one[0]);
                continue;
            }
            // Lines of one reply are joined with "\n".
            reply.Append(reply.Length > 0 ? "\n" : "").Append(line);
            // "250-PIPELINING" continues the reply. "250 OK", or any line shorter than 4 chars,
            // ends it.
            if (line.Length < 4 || line[3] != '-')
                return reply.ToString();
            line.Clear();
        }
    }
}

/// <summary>What <c>POST /v1/admin/outbound/probe</c> returns.</summary>
public sealed record OutboundProbeResponse
{
    public required string Domain { get; init; }
    public required string HeloName { get; init; }
    public required IReadOnlyList<OutboundProbeMx> Mx { get; init; }
    /// <summary>Set when the MX lookup itself failed.</summary>
    public string? Error { get; init; }
}

/// <summary>One MX host as the probe saw it.</summary>
public sealed record OutboundProbeMx
{
    public required string Host { get; init; }
    public int Preference { get; init; }
    public bool Connected { get; init; }
    public string? Banner { get; init; }
    public string? Ehlo { get; init; }
    public string? Error { get; init; }
}
