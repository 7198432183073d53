using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.DataProtection;
using Elvitia.SDK.Extensions;
using Elvitia.SDK.Models;
using Elvitia.SDK.Web.Extensions;
using Elvitia.SDK.Web.Services;
using Elvitia.Srv.Control;
using Elvitia.Srv.Control.Api;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Control.Logging;
using Elvitia.Srv.Control.Mcp;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Control.Ui;
using Elvitia.Srv.Data;
using Elvitia.Srv.Data.AlnoVio;
using Elvitia.Srv.Data.Sqlite;
using Elvitia.Srv.Domains;
using Elvitia.Srv.Domains.Cloudflare;
using Elvitia.Srv.Domains.GoDaddy;
using Elvitia.Srv.Mcp;
using ModelContextProtocol.AspNetCore;
using Elvitia.Srv.Admin.Components;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Control.Updates;
using System.Net.Http.Headers;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;

namespace Elvitia.Srv.Control;

/// <summary>
/// <c>srvd-control</c>: the control plane. Serves the admin REST API, the
/// <see href="Elvitia.Srv.Mcp">MCP</see> tool surface and the Blazor admin UI out of one app.
/// <c>/health</c>, the static assets, and the sign-in endpoints are anonymous.
/// </summary>
public class Program
{
    private static async Task Main(string[] args)
    {
        // Service-management verbs (--install / --uninstall / --force-uninstall). Handled before
        // building the host so they run to completion even through UAC/sudo elevation.
        if (ControlServiceInstaller.TryHandle(args) is { } exit) Environment.Exit(exit);

        var builder = WebApplication.CreateBuilder(args);

        builder.Host.UseWindowsService(service => service.ServiceName = "srvd-control");
        builder.Configuration.AddEnvironmentVariables(prefix: "SRV_CONTROL_");
        // This is added after the SRV_CONTROL_ environment variables, so command-line values win
        // over them. The switch names are matched ordinally, so "--STATE" is not mapped.
        builder.Configuration.AddCommandLine(args, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["--state"] = "Control:StateDirectory",
            // The sign-in portal URL can be handed over on the command line.
            ["--sso-app-url"] = "Elvitia:SsoAppUrl",
        });

        // The instance secret key normally reaches this process through configuration. Accept the
        // standard ELVITIA_SECRET_KEY variable too, for runs where nothing else supplies it.
        if (string.IsNullOrWhiteSpace(builder.Configuration["Elvitia:SecretKey"]))
        {
            // A whitespace-only configured value counts as unset. Because the fallback is added
            // only when nothing else supplied the key, it never overrides an existing value.
            var secretKey = Environment.GetEnvironmentVariable("ELVITIA_SECRET_KEY");
            if (!string.IsNullOrWhiteSpace(secretKey))
                builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["Elvitia:SecretKey"] = secretKey,
                });
        }

        var options = new ControlOptions();
        // Bound once from the configuration as it stands here. The singleton is this instance, and
        // later configuration changes are not re-read.
        builder.Configuration.GetSection("Control").Bind(options);

        Directory.CreateDirectory(options.StateDirectory);
        Directory.CreateDirectory(options.ResolveBundleDirectory());
        builder.Services.AddSingleton(options);

        // DataProtection key ring persists under <StateDirectory>/dp-keys (DPAPI-encrypted,
        // machine-wide, on Windows), so it survives restarts and updates.
        var dataProtectionKeysDir = Path.Combine(options.StateDirectory, "dp-keys");
        Directory.CreateDirectory(dataProtectionKeysDir);
        var dpBuilder = builder.Services.AddDataProtection()
            .SetApplicationName("Elvitia.Srv.Control")
            .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeysDir));
        // DPAPI exists only on Windows, so the call is guarded. On other platforms the key ring is
        // persisted without it.
        if (OperatingSystem.IsWindows()) dpBuilder.ProtectKeysWithDpapi(protectToLocalMachine: true);

        // The encrypted-at-rest sensitive fields are sealed under a machine-local AES key file.
        var protector = AesGcmSecretProtector.FromFile(options.ResolveProtectionKeyPath());

        builder.Services.AddSingleton<ISrvStoreFactory>(sp => new AlnoVioSrvStoreFactory(
            AlnoVioStoreOptions.ForDirectory(options.ResolveAlnoVioDirectory(), protector),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<AlnoVioSrvStore>()));
        // A single store instance, created once from the factory, is shared by every consumer.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ISrvStoreFactory>().Create());

        // The operational log: application log records are written to the store, and a shared
        // recency window of log ids.
        builder.Services.AddSingleton<ILoggerProvider, StoreLoggerProvider>();
        builder.Services.AddSingleton(new RecentLogIds(100000));

        // DNS certificates: the options, pending challenges, the reconcile signal, the service
        // and the renewal loop.
        var certificateOptions = new CertificateOptions();
        builder.Configuration.GetSection("Certificates").Bind(certificateOptions);
        builder.Services.AddSingleton(certificateOptions);
        builder.Services.AddSingleton<PendingChallengeStore>();
        builder.Services.AddSingleton<CertificateReconcileSignal>();
        builder.Services.AddSingleton<CertificateService>();
        builder.Services.AddHostedService<CertificateRenewalService>();

        // The mail-secret reconciler runs as a hosted service and is reachable as a singleton.
        builder.Services.AddSingleton<MailSecretsReconciler>();
        // Forwarding to the singleton makes the hosted service and the injected reconciler the
        // same object. AddHostedService<T>() would construct a second one.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MailSecretsReconciler>());

        // Self-update: the release source, its on-disk cache, the cluster update service, and
        // the control server's own update appliers.
        var updateOptions = new Updates.UpdateOptions();
        builder.Configuration.GetSection("Updates").Bind(updateOptions);
        builder.Services.AddSingleton(updateOptions);
        builder.Services.AddSingleton<ReleaseSource>();
        builder.Services.AddSingleton<UpdateCache>();
        builder.Services.AddSingleton<UpdatePulse>();
        builder.Services.AddSingleton<ClusterUpdateService>();
        builder.Services.AddSingleton<Updates.ControlUpdateApplier>();
        builder.Services.AddSingleton<Abstractions.Api.IComponentVersionsView, Updates.ComponentVersionsView>();
        builder.Services.AddHostedService<Updates.UpdateCheckService>();
        builder.Services.AddHostedService<Updates.ControlSelfUpdateService>();

        // The release server is a download, not an API call: large archives that the default
        // 100 s response timeout would cut short. Ten minutes here.
        builder.Services.AddHttpClient("releases", c => c.Timeout =
            TimeSpan.FromMinutes(10));

        // The certificate issuer and the DNS/registrar provider clients.
        builder.Services.AddHttpClient("acme", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient<CloudflareDnsProvider>();
        builder.Services.AddHttpClient<CloudflareOriginCa>();
        builder.Services.AddHttpClient<GoDaddyRegistrar>();
        // AddHttpClient registers the typed client as transient. This singleton keeps the first
        // instance it resolves for the app's lifetime.
        builder.Services.AddSingleton<IDnsProvider>(sp => sp.GetRequiredService<CloudflareDnsProvider>());
        builder.Services.AddSingleton<IDomainRegistrar>(sp => sp.GetRequiredService<GoDaddyRegistrar>());
        builder.Services.AddSingleton<DnsProviderRegistry>();
        builder.Services.AddSingleton<RegistrarRegistry>();

        builder.Services.AddSingleton<SnapshotBuilder>();
        builder.Services.AddSingleton<EnrollmentStore>();
        builder.Services.AddSingleton<BundleDeployer>();

        // The MCP surface reaches the deployer through its IBundleDeployer face.
        builder.Services.AddSingleton<Elvitia.Srv.Mcp.IBundleDeployer>(sp => sp.GetRequiredService<BundleDeployer>());

        // The control-plane bootstrap for the reserved alnovio site. Doubles as
        // ISiteCreateDefaults and IAlnoVioTokenRefresh so every consumer reads the live singleton
        // instead of a second instance.
        builder.Services.AddSingleton<AlnoVioSiteBootstrap>();
        builder.Services.AddSingleton<ISiteCreateDefaults>(sp => sp.GetRequiredService<AlnoVioSiteBootstrap>());
        builder.Services.AddSingleton<IAlnoVioTokenRefresh>(sp => sp.GetRequiredService<AlnoVioSiteBootstrap>());

        // The daisimail control-plane site — the same shape.
        builder.Services.AddSingleton<ElvitiaMailSiteBootstrap>();
        // With two ISiteCreateDefaults registrations, IEnumerable consumers get both. A single
        // ISiteCreateDefaults resolves to the last one registered, the mail bootstrap.
        builder.Services.AddSingleton<ISiteCreateDefaults>(sp => sp.GetRequiredService<ElvitiaMailSiteBootstrap>());

        // DNS bootstrap for the mail site.
        builder.Services.AddSingleton<ElvitiaMailDnsBootstrap>();

        // Binds each mail site to its domain.
        builder.Services.AddSingleton<MailSiteDomainBinder>();

        // Reverse-DNS verification for the mail host.
        builder.Services.AddSingleton<IDnsLookup, SystemDnsLookup>();
        builder.Services.AddSingleton<MailPtrVerifier>();

        // This control server's own identity lookup and validation.
        builder.Services.AddSingleton<IOrcIdentityLookup, SdkOrcIdentityLookup>();
        // Issuing-app gating policy, built from the control options.
        builder.Services.AddSingleton(sp => IssuingAppPolicy.FromOptions(
            options,
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<IssuingAppPolicy>(),
            TimeProvider.System));
        // As a singleton, the validator's identity cache lives for the whole process. Sign-out
        // clears entries through Forget.
        builder.Services.AddSingleton<IOrcIdentityValidator>(sp => new OrcClientKeyValidator(
            sp.GetRequiredService<IOrcIdentityLookup>(),
            TimeProvider.System,
            sp.GetRequiredService<IssuingAppPolicy>()));
        // Scoped, so one instance per request or per Blazor circuit.
        builder.Services.AddScoped<PrincipalResolver>();

        // One parser for the proxy's forwarding-header allowlist.
        builder.Services.AddSingleton(sp => new TrustedProxyList(
            sp.GetRequiredService<ControlOptions>(),
            sp.GetRequiredService<ISrvStore>(),
            sp.GetRequiredService<ILogger<TrustedProxyList>>()));

        // The DB-resident trusted-proxy settings, also exposed through the ITrustedProxySettings
        // face.
        builder.Services.AddSingleton<TrustedProxySettingsService>();
        builder.Services.AddSingleton<ITrustedProxySettings>(sp => sp.GetRequiredService<TrustedProxySettingsService>());

        builder.Services.AddHostedService<BootstrapService>();
        builder.Services.AddHostedService<RetentionService>();

        builder.Services.ConfigureHttpJsonOptions(json =>
        {
            // These settings apply to the minimal-API JSON results: camelCase names, null
            // properties omitted, and enums written as names.
            json.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
            json.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
            json.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        });

        ElvitiaStaticSettings.LoadFromConfiguration(builder.Configuration);
        // This mutates the instance already registered as a singleton, so every consumer sees the
        // resolved app id. It has to happen before Build.
        options.FenvinorAppId = ControlOptions.ResolveFenvinorAppId(builder.Configuration, null);
        builder.Services.AddElvitiaDefaultClientKeyProvider();
        builder.Services.AddElvitiaCookieKeyProvider();
        builder.Services.AddElvitiaForWeb();

        builder.Services.AddAuthorization();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddScoped<Elvitia.Srv.Admin.Components.Services.IAdminGateway, LocalAdminGateway>();

        // This host composes the shared tool surface over a request-bound agent context.
        builder.Services.AddScoped<IAgentContext, ControlPlaneAgentContext>();
        builder.Services.AddSingleton<IConfigPublisher, SnapshotConfigPublisher>();
        builder.Services.AddSingleton<ICertificateRevoker, CertificateRevoker>();
        builder.Services.AddScoped<AgentGuard>();
        builder.Services.AddMcpServer().WithHttpTransport(transport =>
        {
            // Stateless: the bearer token, not sessions, is this product's credential.
            transport.Stateless = true;
        })
            .WithTools<SrvMcpTools>()
            .WithTools<TrustedProxyTools>();
        builder.Services.MakeToolArgumentErrorsLegible();

        // AllowAnyOrigin cannot be combined with AllowCredentials, so cross-origin browser calls
        // under this policy are not credentialed.
        builder.Services.AddCors(cors => cors.AddPolicy("srv-api", policy =>
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();
        // These checks run after Build because app.Logger exists only on the built host.
        IssuingAppPolicy.LogStartup(options, app.Logger);
        IssuingAppPolicy.WarnIfSecretInSettingsFile(builder.Configuration, app.Logger);
        IssuingAppPolicy.WarnIfSecretSourcesDiffer(builder.Configuration, options, app.Logger);

        // Liveness: fires after the host is actually serving; ReportHealthyAfterAsync itself
        // waits out the stable window, so a version that dies in it never reports.
        app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            try
            {
                // This is cancelled by ApplicationStopping, so a shutdown during the stable window
                // ends the wait. It runs on Task.Run so the ApplicationStarted callback returns at
                // once.
                var (healthy, verdict) = await UpdateHealth.ReportHealthyAfterAsync(
                        Path.Combine(options.StateDirectory, "updates"),
                        "control", SrvVersion.Current, UpdateHealth.StableWindow,
                        app.Lifetime.ApplicationStopping)
                    .ConfigureAwait(false);
                // Nothing is logged when the version was not confirmed healthy or no self-update
                // verdict was recorded.
                if (healthy && verdict is not null)
                {
                    var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Updates");
                    // Any severity other than Error or Critical is logged at Information.
                    log.Log(UpdateHealth.Severity(verdict) switch
                    {
                        VerdictSeverity.Error => Microsoft.Extensions.Logging.LogLevel.Error,
                        VerdictSeverity.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
                        _ => Microsoft.Extensions.Logging.LogLevel.Information,
                    }, "Last self-update: {Verdict}. Running {Version}.", verdict, SrvVersion.Current);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // State dir unwritable — the health file is best-effort.
            }
        }));

        // The forwarding-header rewrite and cookie security sit ahead of everything; CORS is the
        // tool-caller wildcard.
        app.UseMiddleware<ForwardedSchemeMiddleware>();
        // This runs after the scheme rewrite, so it sees the forwarded scheme.
        app.UseMiddleware<AuthCookieSecurityMiddleware>();
        app.UseCors("srv-api");
        // Authentication populates HttpContext.User; the Blazor Authorize attributes are what
        // actually enforce.
        app.UseAuthentication();
        // Authorization must follow authentication, or it sees an unauthenticated User.
        app.UseAuthorization();

        // Sign-out: forget the cached identity, log out, and go back to /signin.
        app.MapGet("/logout", async (HttpContext context, AuthService auth, IOrcIdentityValidator orcIdentity) =>
        {
            // Drop the validator's cached identity for this key so a sign-out does not
            // leave the old org resolvable.
            orcIdentity.Forget(context.Request.Cookies["clientKey"]);
            // Forget runs first, while the request still carries the clientKey cookie.
            await auth.LogoutAsync();
            return Results.Redirect("/signin");
        });

        // Session bootstrap for the email-code sign-in. Both endpoints accept anonymous POSTs
        // from the sign-in page.
        app.MapPost("/auth/send-code", async (HttpContext context, IAdminGateway gateway) =>
        {
            var email = context.Request.Form["email"].ToString().Trim();
            // This is a minimal shape check: "a@" passes, and anything stricter is left to the
            // gateway. Trimming first means whitespace-only input is rejected.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                return Results.Redirect(BuildSignInRedirect(email, error: "Enter a valid email address.",
                    returnPath: ReturnPath(context)));
            try
            {
                await gateway.SendSignInCodeAsync(email, context.RequestAborted);
                return Results.Redirect(BuildSignInRedirect(email, sent: true, returnPath: ReturnPath(context)));
            }
            catch (Exception ex)
            {
                // The exception message becomes the banner text. BuildSignInRedirect escapes it
                // for the query string.
                return Results.Redirect(BuildSignInRedirect(email, error: ex.Message, returnPath: ReturnPath(context)));
            }
        }).DisableAntiforgery();

        app.MapPost("/auth/verify", async (HttpContext context, IAdminGateway gateway) =>
        {
            var email = context.Request.Form["email"].ToString().Trim();
            var code = context.Request.Form["code"].ToString().Trim();
            // Only the code is checked here. An empty email is passed on, and the gateway decides
            // what to do with it.
            if (string.IsNullOrWhiteSpace(code))
                return Results.Redirect(BuildSignInRedirect(email, sent: true, error: "Enter the code from your email.",
                    returnPath: ReturnPath(context)));
            try
            {
                await gateway.CompleteSignInAsync(email, code, context.RequestAborted);
                // The return path goes through SafeRedirectTarget only after a successful sign-in.
                // On failure it is carried back unchanged into the sign-in query string.
                return Results.Redirect(SafeRedirectTarget(ReturnPath(context)));
            }
            catch (Exception ex)
            {
                return Results.Redirect(BuildSignInRedirect(email, sent: true, error: ex.Message,
                    returnPath: ReturnPath(context)));
            }
        }).DisableAntiforgery();

        // Development auth: every request without an API token is treated as the configured
        // identity. Only when switched on and running in the Development environment.
        if (options.DevelopmentAuth && app.Environment.IsDevelopment())
        {
            app.Logger.LogWarning(
                "Development authentication is ON: every browser request is treated as {Email}.", options.DevelopmentEmail);
            // This middleware is added after UseAuthentication, so it overwrites the User that
            // authentication set.
            app.Use(async (context, next) =>
            {
                // Requests that carry an API token keep whatever principal authentication
                // produced. Only tokenless requests are replaced.
                if (ApiTokens.Extract(context.Request) is null)
                {
                    context.User = new System.Security.Claims.ClaimsPrincipal(
                        new System.Security.Claims.ClaimsIdentity(
                        [
                            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Sid, "dev-user"),
                            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Email, options.DevelopmentEmail),
                            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, options.DevelopmentEmail),
                        ], "Development"));
                }
                await next();
            });
        }

        // The health check is anonymous; the admin API follows.
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.MapAdminApi();

        // MCP rides the same listener, behind the bearer-only middleware.
        app.UseMcpBearerOnly();
        app.MapMcp("/mcp");

        // When a file is found, static files short-circuit here, before the no-cache middleware
        // below, so served assets keep their own caching headers.
        app.UseStaticFiles();

        app.Use(async (context, next) =>
        {
            // The callback runs just before headers are sent, after the endpoint has run. That
            // lets it overwrite any Cache-Control the page set. The context is passed as state, so
            // the static lambda captures nothing.
            context.Response.OnStarting(static state =>
            {
                var http = (HttpContext)state;
                var path = http.Request.Path;
                // StartsWithSegments matches "/signin" and "/signin/x" but not "/signinx".
                if (path.StartsWithSegments("/_blazor")
                    || path.StartsWithSegments("/signin")
                    || path.StartsWithSegments("/update")
                    || IsHtmlPageRequest(http))
                {
                    http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    http.Response.Headers.Pragma = "no-cache";
                }
                return Task.CompletedTask;
            }, context);
            await next();
        });
        // Antiforgery must come after authentication and authorization and before the Razor
        // component endpoints. The /auth posts opt out explicitly.
        app.UseAntiforgery();
        app.MapRazorComponents<App>()
            .AddAdditionalAssemblies(typeof(Elvitia.Srv.Admin.Components.Routes).Assembly)
            .AddInteractiveServerRenderMode();

        app.Logger.LogInformation(
            "ElvitiaSrv control plane starting. Provider={Provider}, Store={Store}",
            options.Provider,
            string.Equals(options.Provider, "sqlite", StringComparison.OrdinalIgnoreCase)
                ? options.ResolveDatabasePath()
                : options.ResolveAlnoVioDirectory());

        await app.RunAsync();
    }

    /// <summary>
    /// HTML page-request heuristic for the no-cache header: an Accept header that lists
    /// <c>text/html</c>, or an empty Accept header, counts as a page request. API / MCP /
    /// static-asset clients send a different Accept, so their caching stays intact.
    /// </summary>
    internal static bool IsHtmlPageRequest(HttpContext context)
    {
        var accept = context.Request.Headers.Accept.ToString();
        // This is a substring match, not Accept parsing, so "text/html;q=0" still counts as a page
        // request.
        return string.IsNullOrEmpty(accept) || accept.Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The /signin query string that pre-fills the email step, toggles the code step, shows an
    /// error banner, and carries the return path.
    /// </summary>
    internal static string BuildSignInRedirect(string? email, bool sent = false, string? error = null,
        string? returnPath = null)
    {
        var parts = new List<string>();
        if (sent) parts.Add("sent=1");
        if (!string.IsNullOrWhiteSpace(email)) parts.Add("email=" + Uri.EscapeDataString(email));
        if (!string.IsNullOrWhiteSpace(error)) parts.Add("error=" + Uri.EscapeDataString(error));
        if (!string.IsNullOrWhiteSpace(returnPath))
            parts.Add("return=" + Uri.EscapeDataString(returnPath));
        return parts.Count == 0 ? "/signin" : "/signin?" + string.Join("&", parts);
    }

    /// <summary>
    /// The trimmed "return" form field; null without one.
    /// </summary>
    internal static string? ReturnPath(HttpContext context)
    {
        var raw = context.Request.Form["return"].ToString();
        // Whitespace-only input maps to null, so BuildSignInRedirect omits return= entirely.
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Application-internal redirect targets only: /enroll/... and the /update operator
    /// page; everything else falls back to the dashboard.
    /// </summary>
    internal static string SafeRedirectTarget(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/";
        // Leading slashes are stripped before the checks, so "///enroll/abc" becomes "/enroll/abc"
        // and "//host/x" turns into "host/x", which matches no allowed prefix and falls back to
        // "/". The result always starts with exactly one slash.
        var value = path.Trim().TrimStart('/');
        // Any query, fragment, backslash or scheme separator sends the caller to the dashboard, so
        // "enroll/a?x=1" yields "/".
        if (value.IndexOfAny(['?', '#', '\\']) >= 0 || value.Contains("://", StringComparison.Ordinal))
            return "/";
        // The comparison is ordinal and case-sensitive: "Enroll/x" and "update/x" both yield "/",
        // and only the exact "update" is accepted.
        return (value.StartsWith("enroll/", StringComparison.Ordinal)
                || string.Equals(value, "update", StringComparison.Ordinal)) ? "/" + value : "/";
    }
}
