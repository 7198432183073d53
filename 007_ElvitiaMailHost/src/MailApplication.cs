/*
 * Builds and configures the mail host's web application; running it is left to the caller. Build
 * registers the options, login helper and mailbox store as singletons, adds an inbound SMTP
 * listener when one can be created, and picks an outbound delivery route that feeds a queue
 * drainer. One middleware turns a bearer header or session cookie into per-request items
 * (principal, admin flag, account) via the token book. The MailConsole helpers at the end read
 * those items to decide which mailboxes, domains and tokens a caller may see or manage. Routes are
 * mapped after that middleware, so every non-static endpoint runs behind it.
 */
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Net.Sockets;

namespace Elvitia.Mail.Host;

public static class MailApplication
{
    /// <summary>
    /// Cookie that ExtractCredential falls back to when the Authorization header has no usable
    /// bearer token; its value is matched against the token book exactly like a bearer secret.
    /// </summary>
    internal const string SessionCookieName = "lanlavia_token";

    /// <summary>
    /// Published unchanged as SsoAudience in the discovery document served at
    /// /.well-known/elvitia-mail.
    /// </summary>
    private const string SsoAudience = "YOUR_SSO_APP_ID";

    /// <summary>
    /// Served verbatim by /openapi.json; it is a literal, not generated from the mapped routes, so
    /// a route added or changed elsewhere appears here only if this text is edited. Paths with an
    /// empty security list are the ones IsAnonymousPath admits without a token.
    /// </summary>
    private const string OpenApiDocument =
        "{\n" +
        "  \"openapi\": \"3.0.3\",\n" +
        "  \"info\": { \"title\": \"Elvitia Mail\", \"version\": \"1\", \"description\": \"First-party mailbox API. Poll, not webhooks. aud=elvitia-mail.\" },\n" +
        "  \"components\": {\n" +
        "    \"securitySchemes\": {\n" +
        "      \"bearer\": { \"type\": \"http\", \"scheme\": \"bearer\" }\n" +
        "    }\n" +
        "  },\n" +
        "  \"security\": [{ \"bearer\": [] }],\n" +
        "  \"paths\": {\n" +
        "    \"/health\": { \"get\": { \"summary\": \"Readiness\", \"security\": [] } },\n" +
        "    \"/openapi.json\": { \"get\": { \"summary\": \"This document\", \"security\": [] } },\n" +
        "    \"/.well-known/elvitia-mail\": { \"get\": { \"summary\": \"Discovery (ssoAudience)\", \"security\": [] } },\n" +
        "    \"/v1/me\": { \"get\": { \"summary\": \"Personal mailbox profile\" } },\n" +
        "    \"/v1/admin/outbound\": { \"get\": { \"summary\": \"Admin: effective EHLO name, retry policy, queue counts, pending and bounced jobs\" } },\n" +
        "    \"/v1/admin/outbound/probe\": { \"post\": { \"summary\": \"Admin: per-MX CONNECT, banner, EHLO, QUIT through the outbound proxy; never MAIL/RCPT/DATA\" } },\n" +
        "    \"/v1/me/mailboxes\": { \"get\": { \"summary\": \"Personal + shared switcher\" } },\n" +
        "    \"/v1/me/mailFolders\": {\n" +
        "      \"get\": { \"summary\": \"List folders\" },\n" +
        "      \"post\": { \"summary\": \"Create custom folder\" }\n" +
        "    },\n" +
        "    \"/v1/me/mailFolders/{id}\": {\n" +
        "      \"patch\": { \"summary\": \"Rename or reparent\" },\n" +
        "      \"delete\": { \"summary\": \"Delete empty custom folder\" }\n" +
        "    },\n" +
        "    \"/v1/me/messages\": {\n" +
        "      \"get\": { \"summary\": \"List messages\", \"parameters\": [\n" +
        "        { \"name\": \"folder\", \"in\": \"query\", \"schema\": { \"type\": \"string\" } },\n" +
        "        { \"name\": \"top\", \"in\": \"query\", \"schema\": { \"type\": \"integer\" } },\n" +
        "        { \"name\": \"skip\", \"in\": \"query\", \"schema\": { \"type\": \"integer\" } }\n" +
        "      ]},\n" +
        "      \"post\": { \"summary\": \"Create draft\" }\n" +
        "    },\n" +
        "    \"/v1/me/messages/{id}\": {\n" +
        "      \"get\": { \"summary\": \"Get message\" },\n" +
        "      \"patch\": { \"summary\": \"Flags or rewrite draft\" },\n" +
        "      \"delete\": { \"summary\": \"Trash, then purge\" }\n" +
        "    },\n" +
        "    \"/v1/me/messages/{id}/raw\": { \"get\": { \"summary\": \"message/rfc822\" } },\n" +
        "    \"/v1/me/messages/{id}/body\": { \"get\": { \"summary\": \"Text or HTML body\" } },\n" +
        "    \"/v1/me/messages/{id}/send\": { \"post\": { \"summary\": \"Send draft\" } },\n" +
        "    \"/v1/me/messages/{id}/move\": { \"post\": { \"summary\": \"Move to folder\" } },\n" +
        "    \"/v1/me/messages/{id}/reply\": { \"post\": { \"summary\": \"Create reply draft\" } },\n" +
        "    \"/v1/me/messages/{id}/attachments\": {\n" +
        "      \"get\": { \"summary\": \"List attachments\" },\n" +
        "      \"post\": { \"summary\": \"Add to draft\" }\n" +
        "    },\n" +
        "    \"/v1/me/sendMail\": { \"post\": { \"summary\": \"One-shot send\" } },\n" +
        "    \"/v1/me/search\": { \"get\": { \"summary\": \"Token AND search\" } },\n" +
        "    \"/v1/me/allowlist\": { \"get\": { \"summary\": \"Bot send allowlist\" }, \"put\": { \"summary\": \"Replace bot send allowlist\" } },\n" +
        "    \"/v1/me/aliases\": { \"get\": { \"summary\": \"Mailbox aliases\" }, \"put\": { \"summary\": \"Replace mailbox aliases\" } },\n" +
        "    \"/v1/me/delta\": { \"get\": { \"summary\": \"change_log cursor\" } },\n" +
        "    \"/v1/me/events\": {\n" +
        "      \"get\": { \"summary\": \"Window query\" },\n" +
        "      \"post\": { \"summary\": \"Create event\" }\n" +
        "    },\n" +
        "    \"/v1/me/events/{id}\": {\n" +
        "      \"get\": { \"summary\": \"Event + attendees\" },\n" +
        "      \"patch\": { \"summary\": \"Update (bumps SEQUENCE)\" },\n" +
        "      \"delete\": { \"summary\": \"Cancel\" }\n" +
        "    },\n" +
        "    \"/v1/me/events/{id}/accept\": { \"post\": { \"summary\": \"RSVP accept\" } },\n" +
        "    \"/v1/me/events/{id}/decline\": { \"post\": { \"summary\": \"RSVP decline\" } },\n" +
        "    \"/v1/me/events/{id}/tentativelyAccept\": { \"post\": { \"summary\": \"RSVP tentative\" } },\n" +
        "    \"/v1/mailboxes/{mailboxId}\": { \"get\": { \"summary\": \"Same resources as /v1/me, scoped\" } },\n" +
        "    \"/v1/domains\": { \"get\": { \"summary\": \"Hosted mailbox domains\" }, \"put\": { \"summary\": \"Claim a domain for this account\" } },\n" +
        "    \"/v1/domains/{domain}\": { \"delete\": { \"summary\": \"Release a domain; disables every mailbox on it\" } },\n" +
        "    \"/v1/users\": { \"get\": { \"summary\": \"Admin list\" }, \"post\": { \"summary\": \"Provision personal, bot, or shared\" } },\n" +
        "    \"/v1/users/{id}\": { \"get\": { \"summary\": \"Mailbox + members\" }, \"patch\": { \"summary\": \"Display name or disable; enable requires the domain to still be hosted\" }, \"delete\": { \"summary\": \"Owner or admin: delete mailbox, messages, blobs, and mailbox PATs\" } },\n" +
        "    \"/v1/users/{id}/tokens\": { \"post\": { \"summary\": \"Admin: mint a mailbox PAT (secret shown once; SHA-256 stored)\" } },\n" +
        "    \"/v1/tokens\": { \"get\": { \"summary\": \"Admin: list PAT prefixes and emails (no secrets)\" }, \"post\": { \"summary\": \"Mint Owner or Admin PAT (secret shown once)\" } },\n" +
        "    \"/v1/tokens/{id}\": { \"delete\": { \"summary\": \"Owner or admin: delete a PAT by id\" } },\n" +
        "    \"/admin\": { \"get\": { \"summary\": \"Browser admin console (Elvitia SSO cookie or admin PAT)\" } },\n" +
        "    \"/v1/users/{id}/members\": { \"put\": { \"summary\": \"Replace members\" } },\n" +
        "    \"/v1/mailboxes/{mailboxId}/allowlist\": { \"get\": { \"summary\": \"Bot send allowlist\" }, \"put\": { \"summary\": \"Replace bot send allowlist (owner or admin)\" } },\n" +
        "    \"/v1/mailboxes/{mailboxId}/aliases\": { \"get\": { \"summary\": \"Mailbox aliases\" }, \"put\": { \"summary\": \"Replace mailbox aliases (owner or admin)\" } }\n" +
        "  }\n" +
        "}";

    /// <summary>
    /// A null options or store throws at once; a null orc is replaced from the environment before
    /// it is registered in the container and handed to AdminPages.
    /// </summary>
    public static WebApplication Build(ServeOptions options, MailboxStore store, IOrcLogin? orc = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(store);
        orc ??= OrcLogin.FromEnvironment();

        // Empty Args keeps the process command line out of host configuration, and the content
        // root is the binary's directory so static assets resolve beside the executable.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ApplicationName = "lanlavia",
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.WebHost.UseUrls($"http://{options.Address}:{options.Port}").UseStaticWebAssets();
        // Default providers are replaced by one single-line console logger with millisecond
        // timestamps; framework categories are raised to Warning so per-request framework logs
        // stay quiet.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(console =>
        {
            console.SingleLine = true;
            console.TimestampFormat = "HH:mm:ss.fff ";
        });
        builder.Logging.AddFilter("Microsoft", Microsoft.Extensions.Logging.LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(orc);
        builder.Services.AddSingleton(store);
        // Inbound is optional-with-warning; HTTP serves even when :smtp cannot be claimed (shared reserved edge).
        var inbound = InboundSmtpFactory.TryCreate(options, store);
        // When TryCreate yields null, neither the listener nor InboundSmtpService is registered,
        // so the listener type is absent from the container.
        if (inbound is not null)
        {
            builder.Services.AddSingleton(inbound);
            builder.Services.AddHostedService<InboundSmtpService>();
        }
        // A null helo means no valid FQDN was found (see the warning below); delivery still
        // receives null, while the drainer falls back to EffectiveHostname so it always has some
        // name.
        var helo = OutboundHelo.Choose(options.Hostname, options.EffectiveHostname);
        // The proxy token is read only from the environment, never from options, and is shared by
        // the delivery route and OutboundRuntime.
        var outboundToken = Environment.GetEnvironmentVariable("LANLAVIA_OUTBOUND_PROXY_TOKEN");
        // May be null when neither a proxy nor a delivery sink parses; the drainer is built
        // anyway.
        var delivery = CreateDelivery(options, helo, outboundToken);
        var dkimPem = Dkim.FindPem(options.SecretsDirectory);
        var drainer = new QueueDrainer(delivery, options.MailDomain, options.DkimSelector, dkimPem, store.BlobsDirectory,
            helo ?? options.EffectiveHostname);
        builder.Services.AddSingleton(drainer);
        // Bundles drainer, EHLO name and proxy token; the same instance is resolved back from the
        // container for OutboundDiagnostics after Build.
        builder.Services.AddSingleton(new OutboundRuntime(drainer, helo, outboundToken));
        builder.Services.AddHostedService<QueueDrainService>();
        MailLog.Info($"lanlavia smtp inbound={(inbound is null ? "off" : options.SmtpAddress + ":" + inbound.Port)} " +
            $"outbound-proxy={options.OutboundProxy ?? "omitted"} outbound-helo={OutboundHelo.Describe(helo)}");
        if (helo is null)
            MailLog.Warn($"lanlavia outbound EHLO name is not a valid FQDN (hostname='{options.EffectiveHostname}'); " +
                "remote MX hosts may reject it. Pass --hostname mail.example.com.");
        // The same TokenBook instance is captured by the credential middleware below and passed to
        // MailApi and AdminPages, so all of them see the same tokens.
        var tokens = TokenBook.Open(store, options.TokensPath);
        builder.Services.AddSingleton(tokens);

        var app = builder.Build();
        // Static files are registered before the credential middleware, so a request that matches
        // a file under the web root is answered without any token check.
        app.UseStaticFiles();
        app.UseAntiforgery();
        // Precomputed once at build: each is a File.Exists / null check, and /health is
        // hit on every readiness probe.
        var startTls = SmtpPfxPresent(options.SecretsDirectory);
        // Reports only whether a proxy is configured, not whether it is reachable.
        var outbound = string.IsNullOrWhiteSpace(options.OutboundProxy) ? "omitted" : "ok";
        // Degraded only when mail would actually be sent with a bad EHLO name; with no delivery
        // route an invalid name still reports "ok".
        var heloDegraded = helo is null && delivery is not null;

        // Three cases: a matching token sets the items and continues; an unmatched credential or
        // no credential continues only for anonymous or browser-console paths, otherwise 401. For
        // example GET /v1/me with an unknown cookie gets 401, while GET /admin with the same
        // cookie passes with no principal items set.
        app.Use(async (context, next) =>
        {
            var credential = ExtractCredential(context.Request);
            if (!string.IsNullOrEmpty(credential))
            {
                var entry = tokens.Match(credential);
                if (entry is not null)
                {
                    // Admin comes from the token's flag or a principal of "role:admin" in any
                    // case; MailConsole.IsAdmin repeats the principal test.
                    var isAdmin = entry.Admin || string.Equals(entry.Principal, "role:admin", StringComparison.OrdinalIgnoreCase);
                    context.Items["mail.principal"] = entry.Principal;
                    context.Items["mail.admin"] = isAdmin;
                    // A blank account leaves mail.account unset, so MailConsole.AccountId returns
                    // null and CanHost depends on the admin flag alone.
                    if (!string.IsNullOrWhiteSpace(entry.AccountId))
                    {
                        context.Items["mail.account"] = entry.AccountId;
                    }
                    await next().ConfigureAwait(false);
                    return;
                }
                if (!IsAnonymousPath(context.Request.Path) && !IsBrowserConsole(context.Request))
                {
                    await WriteUnauthorized(context).ConfigureAwait(false);
                    return;
                }
                await next().ConfigureAwait(false);
                return;
            }
            if (IsAnonymousPath(context.Request.Path) || IsBrowserConsole(context.Request))
            {
                await next().ConfigureAwait(false);
                return;
            }
            await WriteUnauthorized(context).ConfigureAwait(false);
        });

        // Static lambda: the document is a constant, so nothing from Build is captured.
        app.MapGet("/openapi.json", static () => Results.Text(OpenApiDocument, "application/json"));
        app.MapGet("/.well-known/elvitia-mail", () => Results.Json(new WellKnownMail
        {
            Api = "https://" + options.EffectiveHostname + "/v1",
            Domain = options.MailDomain,
            Domains = options.MailDomains.Count > 0 ? options.MailDomains : new[] { options.MailDomain },
            Auth = new[] { "code", "token" },
            SsoAudience = SsoAudience
        }, MailJsonContext.Default.WellKnownMail));
        // Uses only values computed once above, so a readiness probe does no file or network work.
        app.MapGet("/health", () => Results.Json(new HealthResponse
        {
            Status = heloDegraded ? "degraded" : "ok",
            SmtpPort = options.SmtpPort,
            SmtpBind = options.SmtpAddress,
            StartTls = startTls,
            OutboundProxy = outbound,
            OutboundHelo = helo ?? "",
            OutboundHeloValid = helo is not null
        }, MailJsonContext.Default.HealthResponse));

        // Mapped after the middleware, so these handlers can rely on the mail.* items for
        // authenticated callers.
        MailApi.MapMailApi(app, store, options, tokens);
        OutboundDiagnostics.Map(app, store, app.Services.GetRequiredService<OutboundRuntime>());
        AdminPages.Map(app, store, options, orc, tokens);
        // Razor components are mapped last; their /_blazor and /_framework traffic passes the
        // middleware as anonymous or browser-console paths.
        app.MapRazorComponents<Components.App>().AddInteractiveServerRenderMode();

        return app;
    }

    /// <summary>
    /// Exact matches for single endpoints, segment prefixes for asset and discovery trees:
    /// StartsWithSegments accepts "/css" and "/css/site.css" but not "/cssx". Unlike
    /// IsBrowserConsole, the HTTP method is not checked.
    /// </summary>
    private static bool IsAnonymousPath(PathString path) =>
        path.Equals("/health", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/openapi.json", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/.well-known", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/admin/login", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/admin/verify", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/_blazor", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/_framework", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/css", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/img", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/favicon.svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>Browser console routes; SSO or admin-PAT cookie required on data calls.</summary>
    private static bool IsBrowserConsole(HttpRequest request) =>
        (HttpMethods.IsGet(request.Method) || HttpMethods.IsPost(request.Method))
        && (request.Path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase)
            || request.Path.StartsWithSegments("/_blazor", StringComparison.OrdinalIgnoreCase)
            || request.Path.StartsWithSegments("/_framework", StringComparison.OrdinalIgnoreCase)
            || request.Path.StartsWithSegments("/css", StringComparison.OrdinalIgnoreCase)
            || request.Path.StartsWithSegments("/img", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Authorization header wins when it holds "Bearer " (any case) and a non-empty token, e.g.
    /// "Bearer  abc " yields "abc". Other schemes such as Basic, or "Bearer " with nothing after
    /// it, fall through to the cookie; a blank cookie gives null.
    /// </summary>
    private static string? ExtractCredential(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = authorization.Substring("Bearer ".Length).Trim();
            if (token.Length > 0)
            {
                return token;
            }
        }
        var cookie = request.Cookies[SessionCookieName];
        return string.IsNullOrWhiteSpace(cookie) ? null : cookie;
    }

    /// <summary>
    /// The 401 body always says a bearer token is required, even when a cookie was sent; TraceId
    /// lets a caller match the response to server logs.
    /// </summary>
    private static async Task WriteUnauthorized(HttpContext context)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new ProblemPayload
        {
            Code = "unauthorized",
            Message = "Bearer token required.",
            TraceId = context.TraceIdentifier
        }, MailJsonContext.Default.ProblemPayload).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks only that smtp.pfx exists; a blank secrets directory reports false without touching
    /// the file system.
    /// </summary>
    private static bool SmtpPfxPresent(string secretsDirectory) =>
        !string.IsNullOrWhiteSpace(secretsDirectory)
        && File.Exists(Path.Combine(secretsDirectory, "smtp.pfx"));

    /// <summary>
    /// The proxy has priority over the sink. A proxy value that fails TrySplitHostPort does not
    /// raise an error; selection simply moves on to the sink, and then to null.
    /// </summary>
    private static ISmtpDelivery? CreateDelivery(ServeOptions options, string? helo, string? proxyToken)
    {
        // Direct port-25 delivery is blocked on most clouds; the outbound proxy host's
        // CONNECT relay is the supported path.
        if (!string.IsNullOrWhiteSpace(options.OutboundProxy) &&
            TrySplitHostPort(options.OutboundProxy!, out var proxyHost, out var proxyPort))
        {
            // The proxy token and EHLO name go to the CONNECT relay; the token may be null when
            // the environment variable is unset.
            return new ConnectProxyDelivery(proxyHost, proxyPort, proxyToken, helo);
        }
        if (!string.IsNullOrWhiteSpace(options.DeliverySink) &&
            TrySplitHostPort(options.DeliverySink!, out var sinkHost, out var sinkPort))
        {
            // Connects straight to the configured sink host and port, with no proxy token.
            return new DirectSmtpDelivery(sinkHost, sinkPort, helo);
        }
        // No route: leave jobs queued with last_error rather than binding a public :25.
        return null;
    }

    /// <summary>
    /// Splits at the last colon, so "relay.local:3128" gives relay.local and 3128, and "[::1]:25"
    /// gives "[::1]" and 25. A leading or trailing colon fails; a non-numeric port also fails but
    /// leaves host already assigned. Any value int.TryParse accepts, including negatives, passes.
    /// </summary>
    private static bool TrySplitHostPort(string value, out string host, out int port)
    {
        host = "";
        port = 0;
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || colon == value.Length - 1)
            return false;
        host = value[..colon];
        return int.TryParse(value[(colon + 1)..], out port);
    }
}

/// <summary>
/// Authorization helpers that read the mail.* items set by the credential middleware and combine
/// them with the domain registry in the store. Admins pass every check; other callers are limited
/// by the domains their account may use.
/// </summary>
internal static class MailConsole
{
    /// <summary>
    /// When the middleware set nothing, both tests fail and the caller is not an admin.
    /// </summary>
    public static bool IsAdmin(HttpContext context) =>
        context.Items["mail.admin"] is true
        || string.Equals(context.Items["mail.principal"] as string, "role:admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>Resource account for PAT usage; <c>null</c> for admin or legacy unscoped PATs.</summary>
    public static string? AccountId(HttpContext context) => context.Items["mail.account"] as string;

    /// <summary>
    /// True for admins and for signed-in App Studio users; a hosted account's right to a
    /// domain is decided separately (<see cref="CanUseDomain"/>). A legacy PAT carried no
    /// identity, so it cannot own anything.
    /// </summary>
    public static bool CanHost(HttpContext context) => IsAdmin(context) || !string.IsNullOrWhiteSpace(AccountId(context));

    /// <summary>
    /// Use is allowed exactly when RefuseUse returns no refusal; the account may be null for
    /// unscoped tokens.
    /// </summary>
    public static bool CanUseDomain(MailboxStore store, HttpContext context, string domain) =>
        MailDomains.RefuseUse(store.Database, domain, AccountId(context), IsAdmin(context)) is null;

    /// <summary>
    /// A non-admin may manage a mailbox only through its domain; an unknown mailbox id has no
    /// domain and is refused.
    /// </summary>
    public static bool CanManageMailbox(MailboxStore store, HttpContext context, string mailboxId)
    {
        if (IsAdmin(context))
            return true;
        var domain = DomainOf(store, mailboxId);
        return domain is not null && CanUseDomain(store, context, domain);
    }

    /// <summary>
    /// Revoke or inspect a token. An account may manage the tokens minted for its own
    /// mailboxes; this is the same authority it already holds over those mailboxes.
    /// </summary>
    public static bool CanManageToken(MailboxStore store, HttpContext context, StoredMailToken token)
    {
        // Checked in order: admin, same account, same principal, then the mailbox behind the
        // token's principal. The last step applies only when AddressOf yields something containing
        // '@' that resolves to a local mailbox; CanManageMailbox then decides.
        if (IsAdmin(context))
            return true;
        var account = AccountId(context);
        if (!string.IsNullOrWhiteSpace(account) && string.Equals(token.AccountId, account, StringComparison.Ordinal))
            return true;
        var principal = context.Items["mail.principal"] as string;
        if (!string.IsNullOrWhiteSpace(principal) && string.Equals(token.Principal, principal, StringComparison.OrdinalIgnoreCase))
            return true;
        var address = MailTokens.AddressOf(token.Principal);
        if (string.IsNullOrWhiteSpace(address) || !address.Contains('@', StringComparison.Ordinal))
            return false;
        var mailboxId = MailboxMail.ResolveLocalMailbox(store.Database, address);
        return mailboxId is not null && CanManageMailbox(store, context, mailboxId);
    }

    /// <summary>
    /// Admins and callers before enforcement get every id ordered by local part, then domain.
    /// Scoped callers get ids grouped per owned domain in the order List returns, each group
    /// ordered by local part, e.g. domains b.com then a.com give all b.com mailboxes first.
    /// </summary>
    public static IReadOnlyList<string> ListMailboxIds(MailboxStore store, HttpContext context)
    {
        // Before the registry is populated, nothing is claimed yet, so every mailbox stays
        // visible; once a domain is claimed, an account sees only its own domains.
        if (IsAdmin(context) || !MailDomains.IsEnforced(store.Database))
        {
            return store.Database.Query("SELECT id FROM mailboxes ORDER BY local_part, domain")
                .Rows.Select(r => r[0].AsString).ToList();
        }
        var account = AccountId(context);
        var owned = MailDomains.List(store.Database, account);
        // An account with no claimed domains sees no mailboxes once enforcement is on.
        if (owned.Count == 0)
            return Array.Empty<string>();
        var ids = new List<string>();
        foreach (var d in owned)
        {
            var scoped = MailSql.Query(store.Database,
                "SELECT id FROM mailboxes WHERE domain = @d ORDER BY local_part",
                MailSql.P(("@d", MailSql.Str(d.Domain))));
            ids.AddRange(scoped.Rows.Select(r => r[0].AsString));
        }
        return ids;
    }

    /// <summary>
    /// Returns null for an unknown id; only the first row is read.
    /// </summary>
    public static string? DomainOf(MailboxStore store, string mailboxId)
    {
        var result = MailSql.Query(store.Database,
            "SELECT domain FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId))));
        return result.Rows.Count == 0 ? null : result.Rows[0][0].AsString;
    }
}
