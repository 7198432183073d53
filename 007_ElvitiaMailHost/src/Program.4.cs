using Elvitia.SDK.Services;
using Elvitia.Mail.Store.Sqlite;
using Elvitia.Mail.Store.Sqlite.Migrations;
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Host;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Elvitia.Mail.Host.Components;

var builder = WebApplication.CreateBuilder(args);

// ─── SDK services ───────────────────────────────────────────────
builder.Services.AddElvitiaHostServicesWithWorkloadType("dmail");
builder.Host.UseSerilogFromConfig(args);
builder.Services.AddLlmServices(builder.Configuration);
builder.Services.AddMemoryDbServices();

// ─── Mail store ─────────────────────────────────────────────────
var dataDir = builder.Configuration["MailData"]
    ?? Path.Combine(AppContext.BaseDirectory, "data");
builder.Services.AddElvitiaMailStoreSqlite(dataDir);

// Boot migration runner → downgrades legacy-shaped rows (notably the
// pre-MailTokenInfo global-token era) into messages the new authorizer
// can evaluate. Tolerant of partial state — subsequent process starts
// re-run as no-op.
builder.Services.AddHostedService<BootMigrationRunner>();

builder.Services.Configure<FormOptions>(o =>
{
    // The L suffix makes this long arithmetic: 50 * 1024 * 1024 = 52,428,800 bytes.
    // ValueLengthLimit is an int, and the same value still fits there.
    o.MultipartBodyLengthLimit = 50L * 1024 * 1024;
    o.ValueLengthLimit = 50 * 1024 * 1024;
});

// JSON source generation for every AOT-serialized DTO (mail host API +
// ElvitiaClientAssistant chat / completions / models). Replaces the
// per-member [JsonPropertyName] attributes that used to live on the
// record DTOs, and is what the AOT trimmer requires.
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // Each Insert(0, ...) goes to the front of the chain, so the assistant context inserted next
    // is consulted first, then MailJsonContext, then any resolvers already present. Swapping these
    // two lines changes which context wins for a type both declare.
    o.SerializerOptions.TypeInfoResolverChain.Insert(0, MailJsonContext.Default);
    o.SerializerOptions.TypeInfoResolverChain.Insert(0, ElvitiaClientAssistant.ElvitiaClientAssistantJsonContext.Default);
});

// ─── Blazor Components (mail server admin UI) ──────────────────
// Static-server interactivity (no per-tile connection to maintain) and
// IAutoMigrationService disabled (would clash with mail-store migrations).
builder.Services.DisablePathBaseGuardSharedDbMigrations();
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddElvitiaComponents();
builder.Services.AddScoped<MailAdminController>();

// ─── CORS (UI is served same-origin, but keep API open for callers) ──
builder.Services.AddCors(options =>
{
    // AllowAnyOrigin cannot be combined with AllowCredentials, so cross-origin callers get no
    // cookie-based access through this policy.
    options.AddDefaultPolicy(policy =>
        policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
});

// ─── Elvitia registry (compute-contribution layer) ────────────────
builder.Services.AddSingleton<IModelRegistry, ModelRegistry>();
builder.Services.AddHttpClient<ComputeRelayService>();

var app = builder.Build();

app.UsePathBase();
app.UseCors();
app.UseStaticFiles(new StaticFileOptions
{
    ContentTypeProvider = new FileExtensionContentTypeProvider
    {
        Mappings = { [".onnx"] = "application/octet-stream" }
    }
});

// Top-level static file fallback for Blazor WASM client model files
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/models"))
    {
        // The leading slash is trimmed because Path.Combine drops WebRootPath when the second
        // argument is rooted.
        var relativePath = context.Request.Path.Value!.TrimStart('/');
        var filePath = Path.Combine(app.Environment.WebRootPath, relativePath);
        if (File.Exists(filePath))
        {
            // This forces the .onnx-style binary type whatever the file's extension, matching the
            // mapping given to UseStaticFiles.
            context.Response.ContentType = "application/octet-stream";
            await context.Response.SendFileAsync(filePath);
            return;
        }
    }
    await next();
});

app.UseAntiforgery();

// Memory namespace gate. dmail's mail-admin operations don't bind to
// a per-message memory namespace; memory is host-operator
// infrastructure. Wire the resolver with a 401 then drop into tile-
// principal auth — matching LlmConfigurationEndpoints' shape so memory
// calls don't fail just because dmail isn't memory-namespace-aware.
MapMemoryNamespaceGate(app, requireAuth: false);
MapMemoryEndpoints(app);
app.MapGrpcService<MemoryServiceImpl>();
MapLlmConfigurationAdminEndpoints(app);

// Let ElvitiaAuth populate HttpContext.User for endpoints that opt into
// JWT auth (admin endpoints, see MailAdminEndpoints).
app.UseElvitiaAuth();

// ─── Blazor SSR + Interactive Server ────────────────────────────
// Build SRI map from wwwroot static assets for WASM integrity checks
var wwwrootPath = app.Environment.WebRootPath;
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value;
    if (path is not null)
    {
        // Look for {filename}.sha256 in wwwroot for any requested asset
        var sha256File = Path.Combine(wwwrootPath, path.TrimStart('/') + ".sha256");
        if (File.Exists(sha256File))
        {
            // The sidecar holds a hex digest, and Convert.FromHexString throws on odd-length or
            // non-hex text, which fails the request. A 64-character SHA-256 hex string becomes 32
            // bytes, then 44 base64 characters.
            var hex = await File.ReadAllTextAsync(sha256File);
            var bytes = Convert.FromHexString(hex.Trim());
            var b64 = Convert.ToBase64String(bytes);
            // Hand-roll the sha256-<base64> shape and set the feature
            // directly.
            context.Features.Set<IWasmSubresourceIntegrityFeature>(
                new Elvitia.Host.Core.Security.WasmSriFeature($"sha256-{b64}"));
        }
        else if (path.EndsWith(".wasm") || path.EndsWith(".js") || path.EndsWith(".css")
                 || path.EndsWith(".dll"))
        {
            // Assets of these types with no sidecar still get the feature, carrying an empty
            // integrity value.
            context.Features.Set<IWasmSubresourceIntegrityFeature>(
                new Elvitia.Host.Core.Security.WasmSriFeature(string.Empty));
        }
    }

    // This runs on every request and checks the disk once per request. It sits before the endpoint
    // mappings so the feature is set before they handle the request.
    await next(context);
});

app.MapGet("/elvitia.versions.js", async context =>
{
    context.Response.ContentType = "application/javascript";
    // The versions script is rebuilt from the package resolver on every request. Nothing is
    // cached.
    await context.Response.WriteAsync(await GetVersionsJsAsync());
});

app.MapHealthEndpoints(configure: z =>
{
    z.AddCheck("email-store", checker: d =>
    {
        var store = d.GetService<IMailStore>();
        // This only checks that a store is registered. It does not open or query the database.
        return store is null ? ValueTask.FromResult<HealthCheckResult?>(null) : ValueTask.FromResult<HealthCheckResult?>(HealthCheckResult.Healthy("configured"));
    });

    z.AddCheck("smtp-listener", checker: d =>
    {
        // SMTP listener may be inactive in prod tiles where Cloudflare
        // owns :25 inbound. Mark inactive as Unhealthy (not Degraded —
        // that would have hero-page status resolve to "Partial").
        var listener = d.GetService<IInboundListener>();
        return ValueTask.FromResult<HealthCheckResult?>(
            listener is null
                ? HealthCheckResult.Unhealthy("not_configured")
                : (listener.IsRunning
                    ? HealthCheckResult.Healthy("running")
                    : HealthCheckResult.Unhealthy("not_running")));
    });

    z.AddCheck("relay-outbound", checker: d =>
    {
        // IRelayTransport may not be wired in deployments where the
        // outbound path uses IDirectDeliveryTransport (dmail SaaS profile).
        var transport = d.GetService<IRelayTransport>();
        // All three branches report Healthy, so this check never lowers overall status. A dropped
        // relay connection is treated as transient.
        return ValueTask.FromResult<HealthCheckResult?>(
            transport is null
                ? HealthCheckResult.Healthy("not_configured_other_transport_active")
                : (transport.IsConnected
                    ? HealthCheckResult.Healthy("connected")
                    : HealthCheckResult.Healthy("disconnected_reconnecting")));
    });
});


MapMailHostEndpoints(app);

// Blazor SSR + Interactive Server
app.MapRazorComponents<Elvitia.Mail.Host.Components.App>()
    .AddInteractiveServerRenderMode();

// ─── Download endpoints ─────────────────────────────────────────────
DownloadEndpoints.Map(app);

// ─── Migration deadline endpoint ────────────────────────────────────
// MigrationNoticeBanner reads this on mount to populate its `deadline`
// field. Mapped after MapRazorComponents so it doesn't compete with the
// catch-all browse-app routes; Map() (NOT MapGet) so any HTTP method
// works.
app.Map(
    "/api/migration/deadline",
    () => TypedResults.Json(
        new MigrationDeadlineResponse(Elvitia.Host.Core.Services.MigrationMiddleware.DeadlineUtc)))
   .WithName("GetMigrationDeadline");

// Register with ELVITIA service manager for heartbeat and state sync
app.AddElvitiaService();

app.Run();

static async Task<string> GetVersionsJsAsync()
{
    var packageVersions = await ElvitiaPackageResolver.GetAllPackageVersionsAsync();
    return VersionsJsGenerator.Generate(packageVersions);
}
