/*
 * Runs an ASP.NET Core minimal-API host with mailbox provisioning under /api/admin and per-member
 * mail, folder, calendar, attachment and send operations under /api/me, all backed by one mail
 * store and one MailHost resolved at startup. Every admin handler first awaits
 * AdminAuthorizeAsync, and a non-null BearerError becomes a JSON problem response. Most member
 * handlers run a fixed chain: TryResolveMemberToken validates the tenancy token, a MailSession is
 * built from the bearer, TryResolveMailbox picks the mailbox from the request, and
 * TryLoadAuthorizedHeader must succeed before any store call. Responses go through Problem and
 * Json<T>, both tied to the source-generated MailJsonContext, so every type that is serialized or
 * bound from a body needs an entry there. Sends go through the singleton OutboundOrchestrator, and
 * OutboundBackgroundService runs beside the endpoints.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

/// <summary>
/// Minimal HTTP host for the email plugin. Per-user authenticated MAPI under
/// <c>/api/me/*</c> (Elvitia tenancy token); provisioning under <c>/api/admin/*</c>
/// (bootstrap token when requests are not via the shared Hive).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        // Removing the default providers first makes the console, added next, the only log sink.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();

        // Kestrel throws InvalidOperationException on synchronous body reads and writes unless
        // this flag is set, so store calls that read request or file streams synchronously would
        // fail inside these handlers without it.
        builder.WebHost.ConfigureKestrel(o =>
        {
            o.AllowSynchronousIO = true; // the pure-C# store reads synchronously
        });

        // The store is built once from environment settings before the app is built and registered
        // as a singleton, so every request and the background service share the same instance.
        var store = MailStoreFactory.CreateFromEnvironment();
        builder.Services.AddSingleton(store);

        // UseProxy false makes this client ignore any system or environment proxy.
        // PooledConnectionLifetime closes pooled connections after one minute, so later requests
        // open fresh connections and resolve host names again.
        var mailHttp = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        })
        {
            // The 30-second limit covers each whole request on this client; a call that runs
            // longer is cancelled and surfaces as a TaskCanceledException to its caller.
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Registered as a singleton, so every consumer that takes an HttpClient from the container
        // gets this configured instance.
        builder.Services.AddSingleton(mailHttp);
        // Lets singleton services read the current request's HttpContext, which they cannot take
        // as a constructor argument.
        builder.Services.AddHttpContextAccessor();
        // The send and probe handlers below fetch this singleton from app.Services at call time,
        // not through handler parameters.
        builder.Services.AddSingleton<OutboundOrchestrator>();
        // The same source-generated context serves as the resolver Json<T> pulls from the
        // container and, on the next line, as the resolver for request body binding, so reading
        // and writing share one list of known types.
        builder.Services.AddSingleton<IJsonTypeInfoResolver>(MailJsonContext.Default);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.TypeInfoResolver = MailJsonContext.Default);
        // The hosted service starts with the app and runs until shutdown, independently of the
        // request handlers.
        builder.Services.AddHostedService<OutboundBackgroundService>();

        var app = builder.Build();
        // Resolved once after Build and captured by every handler closure below, so all requests
        // share this instance.
        var host = app.Services.GetRequiredService<MailHost>();

        // Unauthenticated liveness probe; it returns a fixed "ok" with the protocol version and
        // plugin name from MailHost.
        app.MapGet(
            "/health",
            () =>
                Results.Ok(
                    new HealthResponse("ok", MailHost.ProtocolVersion, MailHost.Plugin)
                )
        );

        // Creates a mailbox: admin gate, normalize kind, local part and domain, check the domain,
        // validate principal and members per kind, create the mailbox, then attach principal and
        // members and return the issued secret.
        app.MapPost("/api/admin/users", async (HttpContext context, CreateUserRequest request) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);

            // ParseMailboxKind yields null for blank or unrecognized text, so "Room" gives Room
            // while "" or "mailbox" fall back to User.
            var kind = ParseMailboxKind(request.Kind) ?? MailboxKind.User;
            // The local part is trimmed and lower-cased, so " Alice " becomes "alice"; the domain
            // below is only trimmed, not lower-cased.
            var localPart = (request.LocalPart ?? "").Trim().ToLowerInvariant();
            // The appliance addresses mailboxes to a mail domain it owns; fall back to the
            // single allowed domain for clients that don't send one.
            var domain = string.IsNullOrWhiteSpace(request.Domain) ? host.Domain : request.Domain.Trim();
            // The domain check runs before any principal validation, so an unknown domain answers
            // 422 even when the principal would also have failed.
            if (!host.Catalog.IsKnownDomain(domain))
                return Problem(422, "Unknown domain", $"{domain} is not a known mail domain.");
            // Shared and group mailboxes must name a principal that passes the tenant check; user
            // and room mailboxes must not carry one, though a blank value counts as absent and is
            // accepted.
            if (kind is MailboxKind.Shared or MailboxKind.Group)
            {
                gate = await RequirePrincipalInBoundTenantAsync(context, host, request.Principal);
                if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            }
            else if (!string.IsNullOrWhiteSpace(request.Principal))
                return Problem(422, "Unexpected principal", "Principal is only valid for shared or group mailboxes.");
            if (kind == MailboxKind.Group)
            {
                // A group needs at least one member, and each member principal gets the same check
                // as the owner; the first failing member ends the request with its error.
                if (request.Members is null || request.Members.Count == 0)
                    return Problem(422, "Group mailbox requires members", "At least one member principal is required.");
                foreach (var member in request.Members)
                {
                    gate = await RequirePrincipalInBoundTenantAsync(context, host, member.Principal);
                    if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
                }
            }

            // Only MailStoreException (409) and FormatException or ArgumentException (400) are
            // mapped here; any other exception propagates out of the handler.
            try
            {
                var address = Address.Of(localPart, domain);
                // CreateMailboxAsync yields both the mailbox and its secret, and IssuedTokenDto
                // carries them to the caller; this is the one response in the file that returns
                // that secret.
                var (mailbox, secret) = await host.CreateMailboxAsync(address, request.DisplayName ?? "", kind);
                // The null-forgiving Principal is safe to dereference here because the shared and
                // group branches above already rejected a blank or missing principal. It is
                // trimmed again since validation trimmed only a local copy.
                if (kind == MailboxKind.Shared)
                    await host.SetSharedPrincipalAsync(host.BoundTenantId(), address, request.Principal!.Trim());
                else if (kind == MailboxKind.Group)
                {
                    // A group stores both an owning principal and its member list, with each
                    // member principal trimmed before it is saved.
                    await host.SetSharedPrincipalAsync(host.BoundTenantId(), address, request.Principal!.Trim());
                    var members = request.Members!.Select(m => m.Principal.Trim()).ToList();
                    await host.SetGroupMembersAsync(host.BoundTenantId(), address, members);
                }
                return Json(new IssuedTokenDto(mailbox, secret), context);
            }
            catch (MailStoreException e)
            {
                return Problem(409, "Cannot issue token", e.Message);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                return Problem(400, "Invalid request", e.Message);
            }
        });

        // Lists mailboxes, optionally filtered by the principal query value; include=token,
        // compared case-insensitively, asks the host to add tokens to each entry.
        app.MapGet("/api/admin/mailboxes", async (HttpContext context, string? principal) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            var query = context.Request.Query;
            var includeToken = query.TryGetValue("include", out var include) &&
                string.Equals(include.ToString(), "token", StringComparison.OrdinalIgnoreCase);
            // A tenancy bearer always scopes the listing to the bound tenant. Without one, only
            // scope=all (in any case) drops the scope, passing a null tenant id; for example
            // ?scope=ALL with no bearer lists across tenants, while ?scope=mine stays scoped.
            var tenantScoped = host.TryTenancyBearer(context.Request, out _) ||
                !query.TryGetValue("scope", out var scope) ||
                !string.Equals(scope.ToString(), "all", StringComparison.OrdinalIgnoreCase);
            var tenantId = tenantScoped ? host.BoundTenantId() : null;
            var mailboxes = await host.ListMailboxesAsync(principal, tenantId, includeToken);
            return Json(new MailboxListResponse(mailboxes), context);
        });

        app.MapGet("/api/admin/mail-domains", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // The request-aborted token is passed through, so a client disconnect cancels the
            // catalog read.
            var domains = await host.Catalog.ListAsync(context.RequestAborted);
            return Json(new MailDomainListResponse(domains), context);
        });

        app.MapPut("/api/admin/mail-domains/{domain}", async (HttpContext context, string domain, PutMailDomainRequest body) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            try
            {
                // Creates or replaces the catalog entry for the route's domain with its allowed
                // send-to list and DKIM selector; argument validation failures inside the catalog
                // become 400.
                var dto = await host.Catalog.UpsertAsync(
                    domain,
                    body.AllowedSendTo,
                    body.DkimSelector,
                    context.Request.HttpContext.RequestAborted);
                return Json(dto, context);
            }
            catch (ArgumentException e)
            {
                return Problem(400, "Invalid request", e.Message);
            }
        });

        app.MapDelete("/api/admin/mail-domains/{domain}", async (HttpContext context, string domain) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // The handler answers 204 after the removal call returns, without distinguishing
            // whether the domain existed.
            await host.Catalog.RemoveAsync(domain, context.Request.HttpContext.RequestAborted);
            return Results.NoContent();
        });

        // Updates a mailbox by id: admin gate, id-to-address lookup, tenant check, kind-specific
        // principal and member changes, optional rename, then a fresh read for the response.
        app.MapPatch("/api/admin/mailboxes/{mailboxId}", async (HttpContext context, Guid mailboxId, PatchMailboxRequest request) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            var tenantId = host.BoundTenantId();
            // An unknown id answers 404 before any tenant check runs.
            var address = await host.LookupMailboxAddressAsync(mailboxId);
            if (address is null)
                return Problem(404, "Mailbox not found", $"No mailbox '{mailboxId}' exists.");
            // The mailbox's own resolved tenant is what principal and member writes below are
            // keyed on, while the membership check on the next line uses the caller's bound tenant
            // id.
            var resolvedTenant = await host.ResolveBoundTenantAsync(address);
            // A mailbox outside the caller's bound tenant answers 403 and nothing is changed.
            if (!await host.IsMailboxInTenantAsync(tenantId, address))
                return Problem(403, "Cross-tenant mailbox", "Mailbox does not belong to this appliance user.");

            // This snapshot is taken before any update, so its Kind drives the validation below
            // and its principal and members are the pre-update values.
            var info = await host.LookupMailboxInfoAsync(address);
            if (info is not null)
            {
                // User mailboxes reject a non-blank principal. For other kinds any non-null
                // Principal, even an empty string, goes through
                // RequirePrincipalInBoundTenantAsync, so a blank value answers 422 there.
                if (info.Kind == MailboxKind.User)
                {
                    if (!string.IsNullOrWhiteSpace(request.Principal))
                        return Problem(422, "Unexpected principal", "Principal claims are only valid for shared or group mailboxes.");
                }
                else if (request.Principal is not null)
                {
                    gate = await RequirePrincipalInBoundTenantAsync(context, host, request.Principal);
                    if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
                    await host.SetSharedPrincipalAsync(resolvedTenant!, address, request.Principal);
                }
                // Group members are replaced only when the body sends a list, and every entry is
                // validated before SetGroupMembersAsync writes any of them.
                if (info.Kind == MailboxKind.Group && request.Members is not null)
                {
                    var members = request.Members;
                    foreach (var member in members)
                    {
                        gate = await RequirePrincipalInBoundTenantAsync(context, host, member);
                        if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
                    }
                    await host.SetGroupMembersAsync(resolvedTenant!, address, members);
                }
                // The member count is taken from the request list, else the stored list, else
                // empty. Sending Members as [] or omitting it while the stored list is empty both
                // reach zero, and the mailbox is then deleted.
                if (info.Kind == MailboxKind.Group)
                {
                    var members = request.Members
                        ?? await host.GetGroupMembersAsync(resolvedTenant!, address)
                        ?? Array.Empty<string>();
                    if (members.Count == 0)
                        await host.TryDeleteMailboxAsync(address);
                }
            }

            // When a display name is sent, it is trimmed, applied, and the renamed record returned
            // at once, without the re-read below.
            if (request.DisplayName is not null)
            {
                var renamed = await host.TryRenameMailboxAsync(address, request.DisplayName.Trim());
                if (renamed is null)
                    return Problem(404, "Mailbox not found", $"No mailbox '{address.Value}' exists.");
                return Json(renamed, context);
            }
            // Re-reading after the updates makes the response show the new principal and members;
            // a null snapshot or a mailbox deleted above leads to 404 here.
            var current = info is not null ? await host.LookupMailboxInfoAsync(address) : null;
            if (current is null)
                return Problem(404, "Mailbox not found", $"No mailbox '{address.Value}' exists.");
            // Because a null snapshot already returned 404 above, info is non-null here and the
            // block runs for every non-group mailbox.
            if (info is null || info.Kind != MailboxKind.Group)
            {
                // Update only fields the caller actually set — a body that omits principal /
                // members (e.g. just a displayName change on a shared mailbox) must not wipe
                // the existing claim and members the way a null-cleared snapshot would.
                if (info!.Kind == MailboxKind.Shared && request.Principal is null)
                    current = current with { TenantPrincipal = info.TenantPrincipal };
                if (info.Kind == MailboxKind.Group)
                    current = current with
                    {
                        TenantPrincipal = info.TenantPrincipal,
                        GroupMembers = info.GroupMembers,
                    };
            }
            // Returns the refreshed record, adjusted by the block above where the body left fields
            // unset.
            return Json(current, context);
        });

        app.MapGet("/api/admin/mail-requests", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // Lists pending mailbox requests; no tenant id is passed from this handler, so any
            // scoping happens inside the host.
            var items = await host.ListMailboxRequestsAsync();
            return Json(new MailboxRequestListResponse(items), context);
        });

        app.MapPost("/api/admin/mail-requests/{requestId}/approve", async (HttpContext context, Guid requestId) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // Approve and reject both return the updated request, and null maps to 404 for every
            // failure kind.
            var item = await host.ApproveMailboxRequestAsync(requestId);
            if (item is null)
                return Problem(404, "Request not found", "Failed, missing, or cross-tenant mail request.");
            return Json(item, context);
        });

        app.MapPost("/api/admin/mail-requests/{requestId}/reject", async (HttpContext context, Guid requestId) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            var item = await host.RejectMailboxRequestAsync(requestId);
            if (item is null)
                return Problem(404, "Request not found", "Failed, missing, or cross-tenant mail request.");
            return Json(item, context);
        });

        app.MapPost("/api/admin/mailboxes/{mailboxId}/membership", async (HttpContext context, Guid mailboxId) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // Starts a membership check for a shared or group mailbox and returns its record; null
            // maps to 409.
            var item = await host.TriggerMembershipCheckAsync(mailboxId);
            if (item is null)
                return Problem(409, "Cannot trigger membership check", "Mailbox not found or is not a shared/group mailbox.");
            return Json(item, context);
        });

        // Builds the list of mailboxes the caller can switch to: the derived personal mailbox
        // first, then each granted mailbox that exists in the tenant, with duplicates dropped.
        app.MapGet("/api/admin/me/mailboxes", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // The bearer can be null for admin-mode callers that pass the gate without one; the
            // session token below is then null as well.
            var bearer = host.TryBearerToken(context.Request);
            var github = host.ResolveGitHubLogin(context.Request);
            var tenantId = host.BoundTenantId();
            // Discovery needs a bound tenant, so a request without one answers 409 before any
            // listing.
            if (!tenantId.HasValue)
                return Problem(409, "Unknown tenant", "Mailbox discovery requires a tenant-bound request.");

            // The personal address is derived from the tenant and the login found on the request,
            // and can be null when none can be derived.
            var personalAddress = host.ResolvePersonalAddress(tenantId.Value, github);
            var tenantEntries = await host.ListMailboxesAsync(null, tenantId.Value);
            var sessionToken = bearer is not null ? MailSession.ForBearer(bearer) : null;
            // The host resolves which mailbox addresses the session is granted within the tenant;
            // a null session token is passed through as is.
            var switchable = await host.ListSwitchableMailboxAddressesAsync(tenantId.Value, sessionToken);

            // Ordinal comparison is case-sensitive, so two addresses that differ only in case
            // would both be listed.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var results = new List<MailboxSwitchDto>();

            // Adds an entry only the first time an address is seen, keeping the personal mailbox
            // in first place if a grant repeats it.
            void AddEntry(string address, MailboxKind kind, string? tenantPrincipal, IReadOnlyList<string>? groupMembers)
            {
                if (!seen.Add(address)) return;
                results.Add(new MailboxSwitchDto
                {
                    Address = address,
                    Kind = kind,
                    TenantPrincipal = tenantPrincipal,
                    GroupMembers = groupMembers,
                });
            }

            // If the principal has a personal mailbox, pin it first.
            if (personalAddress is not null)
            {
                // An exact ordinal match against tenant entries supplies the principal and
                // members; with no match both stay null.
                var personalInfo = tenantEntries.FirstOrDefault(m =>
                    string.Equals(m.Address, personalAddress, StringComparison.Ordinal));
                // Personal mailbox may not exist yet but the username is derived,
                // so always show it as a switchable option.
                AddEntry(personalAddress, MailboxKind.User, personalInfo?.TenantPrincipal, personalInfo?.GroupMembers);
            }

            // Then all granted mailboxes (boundTenantId already scopes membership).
            foreach (var grant in switchable)
            {
                // A grant whose address has no tenant entry is skipped. When one matches, the
                // grant's principal is preferred over the stored one.
                var info = tenantEntries.FirstOrDefault(m =>
                    string.Equals(m.Address, grant.Address, StringComparison.Ordinal));
                if (info is null)
                    continue;
                AddEntry(info.Address, info.Kind, grant.TenantPrincipal ?? info.TenantPrincipal, info.GroupMembers);
            }

            // The result keeps insertion order: personal mailbox first, then grants in the order
            // the host returned them.
            return Json(new MailboxListResponse(results), context);
        });

        app.MapGet("/api/me/folders", async (HttpContext context) =>
        {
            // Each member endpoint starts this way: a missing or rejected tenancy token returns
            // the error result directly, and on success the raw bearer is handed back for the
            // session.
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            // The mailbox comes from the request; if it can't be resolved, the host supplies the
            // ready-made error result.
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var foldersResponse))
                return foldersResponse;
            // Unknown mailboxes and mailboxes the session may not open both answer 404 here.
            if (host.TryLoadAuthorizedHeader(session, mailbox) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The host returns each folder with its statistics for this session and mailbox.
            var folders = host.ListFoldersWithStats(session, mailbox!);
            return Json(new FolderListResponse(folders), context);
        });

        app.MapPost("/api/me/folders", async (HttpContext context, FolderCreateRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var createResponse))
                return createResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The name is trimmed first, so a whitespace-only name is rejected with 422 before the
            // store is called.
            var name = request.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                return Problem(422, "Invalid folder name", "Folder name cannot be empty.");

            // A null result covers both a duplicate and a name the store refuses, and both map to
            // 409.
            var created = host.CreateFolder(session, mailbox!, name);
            if (created is null)
                return Problem(409, "Cannot create folder", "Folder already exists or name is invalid.");
            return Json(created, context);
        });

        app.MapPatch("/api/me/folders/{folderId}", async (HttpContext context, string folderId, FolderPatchRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var patchResponse))
                return patchResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var trimmedId = folderId.Trim();
            // The trimmed id is checked against the well-known folder names before the new name is
            // validated, so renaming one answers 422 whatever the body holds.
            if (FolderNames.IsWellKnown(trimmedId))
                return Problem(422, "Well-known folder", "Well-known folders cannot be modified.");

            var name = request.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                return Problem(422, "Invalid folder name", "Folder name cannot be empty.");

            // Renames by trimmed id; a null result means the folder was missing or the rename
            // failed, reported as 404.
            var renamed = host.RenameFolder(session, mailbox!, trimmedId, name);
            if (renamed is null)
                return Problem(404, "Folder not found", "Folder does not exist or rename failed.");
            return Json(renamed, context);
        });

        app.MapDelete("/api/me/folders/{folderId}", async (HttpContext context, string folderId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var deleteResponse))
                return deleteResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var trimmedId = folderId.Trim();
            // The switch maps each store outcome to a status: success 204, not found 404, not
            // empty 409, and anything else is reported as a well-known folder with 422.
            switch (host.DeleteFolder(session, mailbox!, trimmedId))
            {
                case FolderDeleteOutcome.Success:
                    return Results.NoContent();
                case FolderDeleteOutcome.NotFound:
                    return Problem(404, "Folder not found", "Folder does not exist.");
                case FolderDeleteOutcome.NotEmpty:
                    return Problem(409, "Folder not empty", "Move or delete messages in this folder first.");
                default:
                    return Problem(422, "Invalid folder", "Well-known folders cannot be deleted.");
            }
        });

        app.MapGet("/api/me/calendar/events", async (HttpContext context) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var calendarResponse))
                return calendarResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var query = context.Request.Query;
            // Both bounds are optional; a missing or unparseable value becomes null, leaving that
            // side of the range open.
            var from = ParseOptionalUtc(query, "from");
            var to = ParseOptionalUtc(query, "to");
            var events = host.ListCalendarEvents(session, mailbox!, from, to);
            return Json(new EventListResponse(events), context);
        });

        app.MapPost("/api/me/calendar/events", async (HttpContext context, CreateEventRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var createResponse))
                return createResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // Start and end are checked here so a malformed value answers 400 before any event is
            // written; a value without an offset is read as UTC and one with an offset is
            // converted to UTC.
            if (!DateTime.TryParse(request.Start, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
                return Problem(400, "Invalid request", "start must be a valid ISO 8601 date-time.");
            if (!DateTime.TryParse(request.End, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var end))
                return Problem(400, "Invalid request", "end must be a valid ISO 8601 date-time.");

            // Attendees with a blank address are dropped; one without a name is labelled by its
            // trimmed address.
            var attendees = (request.Attendees ?? [])
                .Where(a => !string.IsNullOrWhiteSpace(a.Address))
                .Select(a =>
                {
                    var email = (a.Address ?? "").Trim();
                    var name = string.IsNullOrWhiteSpace(a.Name) ? email : a.Name!.Trim();
                    return Recipient.Create(Address.From(email, name), null, null);
                })
                .ToList();

            try
            {
                // The whole request goes to the store, and the invite is sent only after the event
                // exists.
                var created = host.CreateCalendarEvent(session, mailbox!, request);
                // Invites go out only when SendInvite is explicitly true and at least one attendee
                // survived the filter; null or false sends nothing.
                if (request.SendInvite == true && attendees.Count > 0)
                    host.SendCalendarInvite(session, mailbox!, created, attendees, isCancel: false);
                return Json(created, context);
            }
            catch (ArgumentException e)
            {
                return Problem(400, "Invalid request", e.Message);
            }
        });

        app.MapGet("/api/me/calendar/events/{eventId}", async (HttpContext context, string eventId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var eventResponse))
                return eventResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The route value is trimmed, so an id made only of encoded spaces answers 400.
            var trimmedId = eventId.Trim();
            if (string.IsNullOrWhiteSpace(trimmedId))
                return Problem(400, "Invalid event id", "Event id is required.");

            // A missing event in this mailbox yields null, reported as 404.
            var existing = host.GetCalendarEvent(session, mailbox!, trimmedId);
            if (existing is null)
                return Problem(404, "Event not found", $"No calendar event '{trimmedId}' exists in this mailbox.");
            return Json(existing, context);
        });

        app.MapPatch("/api/me/calendar/events/{eventId}", async (HttpContext context, string eventId, PatchEventRequest body) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var eventResponse))
                return eventResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var trimmedId = eventId.Trim();
            if (string.IsNullOrWhiteSpace(trimmedId))
                return Problem(400, "Invalid event id", "Event id is required.");

            try
            {
                // Only MailStoreException messages that IsNotFoundMessage recognizes become 404;
                // other MailStoreExceptions are not caught, while ArgumentException becomes 400.
                var updated = host.UpdateCalendarEvent(session, mailbox!, trimmedId, body);
                return Json(updated, context);
            }
            catch (MailStoreException e) when (IsNotFoundMessage(e.Message))
            {
                return Problem(404, "Event not found", e.Message);
            }
            catch (ArgumentException e)
            {
                return Problem(400, "Invalid request", e.Message);
            }
        });

        app.MapDelete("/api/me/calendar/events/{eventId}", async (HttpContext context, string eventId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var eventResponse))
                return eventResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var trimmedId = eventId.Trim();
            if (string.IsNullOrWhiteSpace(trimmedId))
                return Problem(400, "Invalid event id", "Event id is required.");

            // The event is read before deletion so its attendees are still available for a
            // cancellation notice after it is gone.
            var existing = host.GetCalendarEvent(session, mailbox!, trimmedId);
            if (existing is null)
                return Problem(404, "Event not found", $"No calendar event '{trimmedId}' exists in this mailbox.");

            IReadOnlyList<Recipient>? attendees = null;
            // Attendees with blank addresses are dropped, and a missing name falls back to the
            // address.
            if (existing.Attendees is { Count: > 0 })
                attendees = existing.Attendees
                    .Where(a => !string.IsNullOrWhiteSpace(a.Address))
                    .Select(a => Recipient.Create(Address.From(a.Address, a.Name ?? a.Address), null, null))
                    .ToList();

            // Deletion happens before the cancellation decision, so the event is removed whether
            // or not a notice is sent.
            host.DeleteCalendarEvent(session, mailbox!, trimmedId);

            // Only a sendCancel value that parses as true (in any case) enables the notice; "yes",
            // "1" or a missing value leave it off.
            var sendCancel = context.Request.Query.TryGetValue("sendCancel", out var sendCancelQuery)
                && bool.TryParse(sendCancelQuery.ToString().Trim(), out var cancelRequested)
                && cancelRequested;

            // Only send a cancellation if the member explicitly opted in.
            if (sendCancel && attendees is { Count: > 0 })
                host.SendCalendarInvite(session, mailbox!, existing, attendees, isCancel: true);

            return Results.NoContent();
        });

        app.MapGet("/api/me/messages/{mailId}/attachments", async (HttpContext context, string mailId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var attachResponse))
                return attachResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The mail id must parse as a Guid before any store access; the file id stays a plain
            // string.
            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            // Ids are listed first and each attachment is then read; an id whose read returns null
            // is skipped, not reported.
            var fileIds = host.ListMessageAttachmentIds(session, mailbox!, guid);
            var items = new List<AttachmentDto>();
            foreach (var fileId in fileIds)
            {
                var read = host.ReadAttachment(session, mailbox!, guid, fileId);
                if (read is null) continue;
                // Only the metadata part of the read result is used here; the stored file path is
                // ignored.
                var (metadata, _) = read.Value;
                items.Add(new AttachmentDto
                {
                    Id = metadata.FileId,
                    FileName = metadata.FileName,
                    MimeType = metadata.MimeType,
                    Size = metadata.Size,
                    Sha256 = metadata.Sha256,
                });
            }
            return Json(new AttachmentListResponse(items), context);
        });

        app.MapMethods("/api/me/messages/{mailId}/attachments/{fileId}", new[] { "HEAD" }, async (HttpContext context, string mailId, string fileId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var headResponse))
                return headResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            // HEAD answers with headers only: length, content type and a weak ETag built from the
            // stored SHA-256, with no body.
            var read = host.ReadAttachment(session, mailbox!, guid, fileId);
            if (read is null)
                return Results.NotFound();

            var (metadata, _) = read.Value;
            context.Response.Headers.ContentLength = metadata.Size;
            context.Response.ContentType = metadata.MimeType;
            context.Response.Headers.ETag = HttpEndpointHelpers.WeakETag(metadata.Sha256);
            return Results.Ok();
        });

        app.MapGet("/api/me/messages/{mailId}/attachments/{fileId}", async (HttpContext context, string mailId, string fileId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var downloadResponse))
                return downloadResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            var read = host.ReadAttachment(session, mailbox!, guid, fileId);
            if (read is null)
                return Results.NotFound();

            // The read yields both metadata and a file path, and the stream opened on that path
            // becomes the response body.
            var (metadata, path) = read.Value;
            context.Response.Headers.ContentLength = metadata.Size;
            context.Response.Headers.ETag = HttpEndpointHelpers.WeakETag(metadata.Sha256);
            context.Response.Headers.ContentDisposition =
                HttpEndpointHelpers.ContentDispositionAttachment(metadata.FileName);
            context.Response.ContentType = metadata.MimeType;
            // Range processing lets clients fetch partial content from the opened file stream.
            return Results.File(File.OpenRead(path), metadata.MimeType, enableRangeProcessing: true);
        });

        app.MapPost("/api/me/messages/{mailId}/attachments", async (HttpContext context, string mailId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var uploadResponse))
                return uploadResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            // Reading the form buffers the multipart body; the field named "file" is preferred,
            // otherwise the first uploaded file is taken.
            var form = await context.Request.ReadFormAsync();
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null)
                return Problem(400, "Missing file", "Multipart form field 'file' is required.");

            // The upload stream stays open until the handler returns, covering the synchronous
            // AddAttachment call that consumes it.
            await using var stream = file.OpenReadStream();
            // The client-supplied file name and content type are passed to the store as given.
            var metadata = host.AddAttachment(session, mailbox!, guid, stream, file.FileName, file.ContentType);
            return Json(new AttachmentDto
            {
                Id = metadata.FileId,
                FileName = metadata.FileName,
                MimeType = metadata.MimeType,
                Size = metadata.Size,
                Sha256 = metadata.Sha256,
            }, context);
        });

        app.MapPost("/api/me/messages/{mailId}/attachments/url", async (HttpContext context, string mailId, AddAttachmentRequest body) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var addResponse))
                return addResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            var url = body.Url?.Trim();
            if (string.IsNullOrWhiteSpace(url))
                return Problem(400, "Invalid request", "url is required.");

            // Three cases are handled: the mail scheme copies an attachment from another mailbox,
            // http and https are fetched by the host, and any other scheme answers 400. Prefix
            // checks ignore case.
            if (url.StartsWith(WellKnownMail.MailUrlScheme, StringComparison.OrdinalIgnoreCase))
            {
                // The URL is split into source mailbox, mail id and file id, and the source
                // mailbox needs its own authorization for this session.
                var (srcMailbox, srcMailId, srcFileId) = WellKnownMail.ParseMailAttachment(url);
                if (host.TryLoadAuthorizedHeader(session, srcMailbox!) is null)
                    return Problem(404, "Unknown source mailbox", $"No mailbox '{srcMailbox!.Value}' exists.");

                // A missing source attachment raises MailStoreException instead of returning a
                // problem result.
                var existing = host.ReadAttachment(session, srcMailbox!, srcMailId, srcFileId)
                    ?? throw new MailStoreException($"No attachment '{srcFileId}' exists on mail '{srcMailId}'.");
                // A non-empty trimmed FileName or MimeType in the body overrides the source's; a
                // whitespace-only override such as "  " keeps the source value.
                var logicalName = (body.FileName?.Trim() is { Length: > 0 } nameOverride) ? nameOverride : existing.Metadata.FileName;
                var logicalMime = (body.MimeType?.Trim() is { Length: > 0 } mimeOverride) ? mimeOverride : existing.Metadata.MimeType;
                // The stored copy is opened by path and streamed into a new attachment on the
                // target mail.
                using var stream = File.OpenRead(existing.Path);
                var metadata = host.AddAttachment(session, mailbox!, guid, stream, logicalName, logicalMime);
                return Json(new AttachmentDto
                {
                    Id = metadata.FileId,
                    FileName = metadata.FileName,
                    MimeType = metadata.MimeType,
                    Size = metadata.Size,
                    Sha256 = metadata.Sha256,
                }, context);
            }

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The host downloads the URL and stores it as an attachment; the request-aborted
                // token cancels the fetch if the client disconnects.
                var outcome = await host.FetchHttpAttachmentAsync(session, mailbox!, guid, url, context.RequestAborted);
                return Json(new AttachmentDto
                {
                    Id = outcome.Metadata.FileId,
                    FileName = outcome.Metadata.FileName,
                    MimeType = outcome.Metadata.MimeType,
                    Size = outcome.Metadata.Size,
                    Sha256 = outcome.Metadata.Sha256,
                }, context);
            }

            return Problem(400, "Invalid request", $"Unsupported attachment URL scheme in '{url}'.");
        });

        app.MapDelete("/api/me/messages/{mailId}/attachments/{fileId}", async (HttpContext context, string mailId, string fileId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var removeResponse))
                return removeResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            // The handler answers 204 once the removal call returns, without reporting whether the
            // file existed.
            host.RemoveAttachment(session, mailbox!, guid, fileId);
            return Results.NoContent();
        });

        app.MapGet("/api/me/delta", async (HttpContext context) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            var query = context.Request.Query;
            // Delta queries need only the token, not a mailbox; kind and since are trimmed and
            // default to empty strings.
            var kind = query.TryGetValue("kind", out var kindQuery) ? kindQuery.ToString().Trim() : "";
            var since = query.TryGetValue("since", out var sinceQuery) ? sinceQuery.ToString().Trim() : "";

            // Kind must be exactly "mail", "calendar" or "content" (case-sensitive); any other
            // value returns an empty list. Only the content kind uses since.
            var items = kind switch
            {
                "mail" => host.ListDeltaMail(session, host.BoundTenantId()),
                "calendar" => host.ListDeltaCalendar(session, host.BoundTenantId()),
                "content" => host.ListDeltaItems(session, host.BoundTenantId(), since: since),
                _ => [],
            };

            return Json(new DeltaResponse(items), context);
        });

        app.MapGet("/api/me/messages", async (HttpContext context) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var messagesResponse))
                return messagesResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var query = context.Request.Query;
            // An empty folder string is passed through when no folder is given, and the host
            // decides what that selects.
            var folder = query.TryGetValue("folder", out var folderQuery) ? folderQuery.ToString().Trim() : "";
            var unreadOnly = query.TryGetValue("unreadOnly", out var unreadQuery)
                && bool.TryParse(unreadQuery.ToString().Trim(), out var unread)
                && unread;
            var after = query.TryGetValue("after", out var afterQuery) ? afterQuery.ToString().Trim() : "";
            // A missing or non-integer limit falls back to 50; for example "abc" gives 50 and "20"
            // gives 20.
            var limit = query.TryGetValue("limit", out var limitQuery) && int.TryParse(limitQuery, out var parsedLimit)
                ? parsedLimit
                : 50;

            // The host returns one page and a cursor; sending nextAfter back as the after value
            // fetches the next page.
            var (messages, nextAfter) = host.ListMessages(session, mailbox!, folder, unreadOnly, after, limit);
            return Json(new MessageListResponse(messages.Select(m => new MessageDto
            {
                Id = m.Id.ToString(),
                Folder = m.Folder,
                From = m.From,
                To = m.To,
                Subject = m.Subject,
                Snippet = m.Snippet,
                Read = m.Read,
                CreatedUtc = m.CreatedUtc,
                InReplyTo = m.InReplyTo,
                ThreadId = m.ThreadId,
                MessageId = m.MessageId,
                Cc = m.Cc,
                Bcc = m.Bcc,
                Flagged = m.Flagged,
                Draft = m.Draft,
                // Do not advertise an attachment:// URL that would 400 on GET.
                BodyUrl = m.SizeBytes <= MailHost.InlineBodyMaxBytes
                    ? WellKnownMail.MailBody(mailbox!.Value, m.Id.ToString())
                    : null,
            }).ToList(), nextAfter), context);
        });

        app.MapPost("/api/me/messages", async (HttpContext context, ComposeMessageDto request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var saveResponse))
                return saveResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The draft is built from the request and body; the response marks it read, unflagged
            // and a draft in the Drafts folder, and always includes a body URL.
            var draft = await host.SaveDraftAsync(context.Request, request, context.RequestAborted);
            return Json(new MessageDto
            {
                Id = draft.Id.ToString(),
                Folder = "Drafts",
                From = draft.From,
                To = draft.To,
                Subject = draft.Subject,
                Snippet = draft.Snippet,
                Read = true,
                CreatedUtc = draft.CreatedUtc,
                InReplyTo = draft.InReplyTo,
                ThreadId = draft.ThreadId,
                MessageId = draft.MessageId,
                Cc = draft.Cc,
                Bcc = draft.Bcc,
                Flagged = false,
                Draft = true,
                BodyUrl = WellKnownMail.MailBody(mailbox!.Value, draft.Id.ToString()),
            }, context);
        });

        app.MapGet("/api/me/messages/{mailId}/body", async (HttpContext context, string mailId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var bodyResponse))
                return bodyResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");
            // Marking the message read doubles as the existence check, so an unknown id answers
            // 404 before the body is read.
            if (!host.TryMarkRead(session, mailbox!, guid))
                return Problem(404, "Mail not found", $"No mail '{guid}' exists.");

            var body = host.ReadBody(session, mailbox!, guid);
            // A null body is returned as an empty string.
            return Json(new BodyResponse(body ?? ""), context);
        });

        app.MapPatch("/api/me/messages/{mailId}", async (HttpContext context, string mailId, PatchMessageRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var patchResponse))
                return patchResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");
            // The |= operator does not short-circuit, so both setters run when both fields are
            // sent; a body with neither field leaves changed false and answers 404.
            var changed = false;
            if (request.Read is not null) changed |= host.SetRead(session, mailbox!, guid, request.Read.Value);
            if (request.Flagged is not null) changed |= host.SetFlagged(session, mailbox!, guid, request.Flagged.Value);
            if (!changed) return Problem(404, "Mail not found", $"No mail '{guid}' exists.");
            return Results.NoContent();
        });

        app.MapPost("/api/me/messages/{mailId}/move", async (HttpContext context, string mailId, MoveMessageRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var moveResponse))
                return moveResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");

            var dest = request.Folder?.Trim();
            if (string.IsNullOrWhiteSpace(dest))
                return Problem(400, "Invalid request", "folder is required.");
            // The destination must match an existing folder, ignoring case, and is then passed to
            // the move as the caller wrote it.
            if (!host.ListFolders(session, mailbox!).Contains(dest, StringComparer.OrdinalIgnoreCase))
                return Problem(404, "Folder not found", $"No folder '{dest}' exists.");
            // A false result from the move means the mail was not found and maps to 404.
            if (!host.MoveMessage(session, mailbox!, guid, dest))
                return Problem(404, "Mail not found", $"No mail '{guid}' exists.");
            return Results.NoContent();
        });

        app.MapDelete("/api/me/messages/{mailId}", async (HttpContext context, string mailId) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var deleteResponse))
                return deleteResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            if (!Guid.TryParse(mailId, out var guid))
                return Problem(400, "Invalid mail id", $"'{mailId}' is not a valid message id.");
            if (!host.DeleteMessage(session, mailbox!, guid))
                return Problem(404, "Mail not found", $"No mail '{guid}' exists.");
            return Results.NoContent();
        });

        app.MapGet("/api/me/members", async (HttpContext context) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var membersResponse))
                return membersResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // A null member list means the mailbox is not a group, which answers 422.
            var members = await host.GroupMembersAsync(mailbox!);
            if (members is null)
                return Problem(422, "Not a group mailbox", $"Mailbox '{mailbox!.Value}' is not a group.");
            // The explicit type argument makes Json<T> look up IReadOnlyList<MemberDto>, the type
            // registered on MailJsonContext, not the runtime List type.
            return Json<IReadOnlyList<MemberDto>>(members.Select(p => new MemberDto { Principal = p }).ToList(), context);
        });

        app.MapPost("/api/me/send", async (HttpContext context, SendMailRequest request) =>
        {
            if (!TryResolveMemberToken(context, host, out var bearer, out var response))
                return response;

            var session = MailSession.ForBearer(bearer);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var sendResponse))
                return sendResponse;
            if (host.TryLoadAuthorizedHeader(session, mailbox!) is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            var tenantId = host.BoundTenantId();
            // Sending is checked first: the mailbox must appear, ignoring case, among the senders
            // granted to this tenant and bearer, and an empty grant list answers 403.
            var senders = await host.ResolveGrantedSendersAsync(tenantId, session.MemberBearer);
            if (senders.Count == 0
                || !senders.Contains(mailbox!.Value, StringComparer.OrdinalIgnoreCase))
                return Problem(403, "Send not permitted", $"Mailbox '{mailbox!.Value}' is not allowed to send.");

            // Body validation comes after the permission check, so an unpermitted caller gets 403
            // even when the body is incomplete.
            if (string.IsNullOrWhiteSpace(request.To) || string.IsNullOrWhiteSpace(request.Subject))
                return Problem(400, "Invalid request", "to and subject are required.");

            var orchestrator = app.Services.GetRequiredService<OutboundOrchestrator>();
            // The orchestrator performs delivery, and its outcome fields are copied one to one
            // into the response.
            var outcome = await orchestrator.SendAsync(mailbox!, request, tenantId, context.RequestAborted);
            return Json(new SendMailResponse
            {
                AcceptedCount = outcome.AcceptedRecipientCount,
                UsedOutbound = outcome.UsedOutbound,
                SenderAddress = outcome.SenderAddress,
                DeliveryMode = outcome.DeliveryMode,
                OutboundQueueId = outcome.OutboundQueueId,
                OutboundMessageId = outcome.OutboundMessageId,
            }, context);
        });

        app.MapGet("/api/admin/me/allowlist", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);

            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var allowlistResponse))
                return allowlistResponse;

            // The mailbox must resolve to a sender record, whose id keys both allowlists; no
            // sender means 404.
            var sender = await host.ResolveSenderAsync(mailbox!);
            if (sender is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // The send and receive allowlists are read separately and returned together as four
            // lists.
            var send = await host.SenderSettings.ReadAllowlistAsync(sender.SenderId);
            var recv = await host.SenderSettings.ReadReceiveAllowlistAsync(sender.SenderId);
            return Json(new AllowlistResponse(
                send.Addresses.ToList(),
                send.Domains.ToList(),
                recv.Addresses.ToList(),
                recv.Domains.ToList()), context);
        });

        app.MapPut("/api/admin/me/allowlist", async (HttpContext context, AllowlistPutRequest body) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);

            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var allowlistResponse))
                return allowlistResponse;

            var sender = await host.ResolveSenderAsync(mailbox!);
            if (sender is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // Each allowlist stays null, meaning not replaced, unless the body sends at least one
            // of its two fields; a missing half becomes an empty list.
            SenderAllowlist? sendAllowlist = null;
            ReceiveAllowlist? recvAllowlist = null;
            // For example a body with only Addresses sets the send list to those addresses with no
            // domains and leaves the receive list untouched.
            if (body.Addresses is not null || body.Domains is not null)
                sendAllowlist = SenderAllowlist.Normalize(body.Addresses ?? [], body.Domains ?? []);
            if (body.ReceiveAddresses is not null || body.ReceiveDomains is not null)
                recvAllowlist = ReceiveAllowlist.Normalize(body.ReceiveAddresses ?? [], body.ReceiveDomains ?? []);

            await host.SenderSettings.PutAllowlistsAsync(sender.SenderId, sendAllowlist, recvAllowlist);

            // Both lists are read back after the write so the response shows the stored,
            // normalized values.
            var send = await host.SenderSettings.ReadAllowlistAsync(sender.SenderId);
            var recv = await host.SenderSettings.ReadReceiveAllowlistAsync(sender.SenderId);
            return Json(new AllowlistResponse(
                send.Addresses.ToList(),
                send.Domains.ToList(),
                recv.Addresses.ToList(),
                recv.Domains.ToList()), context);
        });

        app.MapGet("/api/admin/me/aliases", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var aliasResponse))
                return aliasResponse;

            var sender = await host.ResolveSenderAsync(mailbox!);
            if (sender is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // Aliases are keyed by the resolved sender's id, like the allowlists.
            var aliases = await host.SenderSettings.ReadAliasesAsync(sender.SenderId);
            return Json(new AliasesResponse(aliases.ToList()), context);
        });

        app.MapPut("/api/admin/me/aliases", async (HttpContext context, AliasesPutRequest body) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            if (!host.TryResolveMailbox(context.Request, out var mailbox, out var aliasResponse))
                return aliasResponse;

            var sender = await host.ResolveSenderAsync(mailbox!);
            if (sender is null)
                return Problem(404, "Unknown mailbox", $"No mailbox '{mailbox!.Value}' exists.");

            // A missing Addresses field is sent as an empty list, and the stored aliases are read
            // back for the response.
            await host.SenderSettings.PutAliasesAsync(sender.SenderId, body.Addresses ?? []);
            var aliases = await host.SenderSettings.ReadAliasesAsync(sender.SenderId);
            return Json(new AliasesResponse(aliases.ToList()), context);
        });

        app.MapGet("/api/admin/smtp/outbound/status", async (HttpContext context) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            // The status is built synchronously by the host and wrapped for the response.
            return Json(new OutboundStatusResponse(host.BuildOutboundStatus()), context);
        });

        app.MapPost("/api/admin/smtp/outbound/test", async (HttpContext context, OutboundProbeRequest request) =>
        {
            var gate = await AdminAuthorizeAsync(context, host);
            if (gate is not null) return Problem(gate.StatusCode, gate.Title, gate.Detail);
            var orchestrator = app.Services.GetRequiredService<OutboundOrchestrator>();
            // A missing host is passed as an empty string; port and timeout go through as the body
            // gives them.
            var outcome = await orchestrator.ProbeAsync(request.Host ?? "", request.Port, request.TimeoutMs, context.RequestAborted);
            return Json(new OutboundProbeResponse(outcome.Ok, outcome.Host, outcome.Port, outcome.LatencyMs, outcome.Error), context);
        });

        // Run blocks until shutdown, so the return and the local functions after it only serve the
        // handlers above.
        app.Run();
        return;

        // Gate for member paths: a tenancy bearer is required, one that TryUseLegacyHmacForQa
        // accepts is refused with 422, and the bearer must then open an authorized header for a
        // session with no mailbox.
        static bool TryUseElvitiaPath(HttpContext context, MailHost host, out IResult error)
        {
            // No tenancy bearer on the request answers 401.
            if (!host.TryTenancyBearer(context.Request, out var tenancyBearer))
            {
                error = Problem(401, "Not signed in", "A Elvitia tenancy token is required on this path.");
                return false;
            }

            if (host.TryUseLegacyHmacForQa(tenancyBearer!))
            {
                error = Problem(
                    422,
                    "Token signature invalid",
                    "Slice 1 only accepts Elvitia tenancy tokens signed by the configured auth origin.");
                return false;
            }

            // The error result from this check is passed out unchanged when it fails.
            if (!host.TryLoadAuthorizedHeader(MailSession.ForHive(tenancyBearer!), null, out error))
                return false;

            // The out parameter must be assigned on every path, so success sets it to null with
            // the null-forgiving operator.
            error = null!;
            return true;
        }

        // Runs the member path gate and, on success, hands back the raw bearer text for building a
        // MailSession.
        static bool TryResolveMemberToken(
            HttpContext context,
            MailHost host,
            out string bearer,
            out IResult error)
        {
            if (!TryUseElvitiaPath(context, host, out error))
            {
                bearer = null!;
                return false;
            }

            // The bearer is read again from the request after the gate passes and is taken as
            // non-null.
            bearer = host.TryBearerToken(context.Request)!;
            error = null!;
            return true;
        }

        // ---- Admin gate ------------------------------------------------------------

        static bool IsNotFoundMessage(string message) =>
            message.Contains("There is not an existing object", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No matching messages found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No messages matched", StringComparison.OrdinalIgnoreCase);

        // Admin/provisioning paths use a Elvitia tenancy token when one is present. A bearer
        // that cannot be resolved is a 401, not a 403, so the client stays free to re-auth.
        static async Task<BearerError?> AdminAuthorizeAsync(HttpContext context, MailHost host)
        {
            // A present tenancy bearer settles the outcome here: legacy-signed tokens answer 422,
            // a resolvable token (without extending its TTL) authorizes, and an unreachable origin
            // or bad signature answers 401.
            if (host.TryTenancyBearer(context.Request, out var tenancyBearer))
            {
                if (host.TryUseLegacyHmacForQa(tenancyBearer!))
                    return new BearerError(
                        422,
                        "Token signature invalid",
                        "Slice 1 only accepts Elvitia tenancy tokens signed by the configured auth origin.");

                try
                {
                    await host.ResolveTenancyFromBearerAsync(tenancyBearer!, extendTtl: false);
                }
                catch (TransientAuthOriginException)
                {
                    return new BearerError(
                        401,
                        "Auth origin unavailable",
                        "The Elvitia auth origin is unreachable; retry later.");
                }
                catch (InvalidOperationException e)
                {
                    return new BearerError(401, "Token signature invalid", e.Message);
                }

                // Null means authorized; callers only build a problem result from a non-null
                // BearerError.
                return null;
            }

            // Admin mode (STORE_ADMIN) mints credentials with no account behind the call, so
            // it must never ride ahead of identity for a presented bearer that failed to resolve.
            // A presented retryable status is a transient outage, not a missing bootstrap
            // credential: refuse it before the bootstrap/admin branch.
            if (context.Request.Headers.TryGetValue("Authorization", out var presented)
                && host.IsRetryableAuthProbeStatus((int)host.BearerTokenStatus(presented.ToString())))
            {
                try
                {
                    await host.ResolveBearerUserIdAsync(presented.ToString());
                    // In admin mode, a presented bearer that resolves in this branch is refused
                    // with 401 instead of being let through as admin.
                    if (MailHostEnvironment.IsAdminMode())
                        return new BearerError(401, "Bootstrap bearer rejected", "Bootstrap token is invalid.");
                }
                catch (TransientAuthOriginException)
                {
                    return new BearerError(
                        401,
                        "Auth origin unavailable",
                        "The Elvitia auth origin is unreachable; retry later instead of issuing an admin bearer.");
                }
            }

            // With no usable bearer, admin mode authorizes and every other case answers 401.
            if (MailHostEnvironment.IsAdminMode())
                return null;
            return new BearerError(401, "Not signed in", "A Elvitia tenancy token is required on this path.");
        }

        static async Task<BearerError?> RequirePrincipalInBoundTenantAsync(
            HttpContext context,
            MailHost host,
            string? principal)
        {
            // A blank or missing principal answers 422 before any token work.
            var trimmed = principal?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return new BearerError(422, "Invalid principal", "A shared or group mailbox requires a single member principal.");

            // With a tenancy bearer, the principal must equal the token's user id, or its username
            // when the id is null, ignoring case; so with a bearer every group member must match
            // the caller too.
            if (host.TryTenancyBearer(context.Request, out var tenancyBearer))
            {
                try
                {
                    var tenancy = await host.ResolveTenancyFromBearerAsync(tenancyBearer!, extendTtl: false);
                    var resolved = tenancy.UserId ?? tenancy.ElvitiaUsername;
                    if (!resolved.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                        return new BearerError(403, "Principal mismatch", $"Principal '{trimmed}' does not match this token.");
                }
                catch (TransientAuthOriginException)
                {
                    // An unreachable auth origin answers 502 here, unlike the admin gate, which
                    // reports it as 401.
                    return new BearerError(502, "Auth origin unavailable", "The Elvitia auth origin is unreachable; retry later.");
                }
                catch (InvalidOperationException e)
                {
                    return new BearerError(422, "Token signature invalid", e.Message);
                }
            }
            // Service bootstrap (STORE_ADMIN): no member bearer at all. Trusted caller.
            else if (!MailHostEnvironment.IsAdminMode())
            {
                // Without a tenancy bearer, only admin mode may continue to the tenant checks.
                return new BearerError(401, "Not signed in", "A Elvitia tenancy token is required to claim a shared mailbox.");
            }

            // A bound tenant is required in both modes, and its absence answers 409.
            var tenantId = host.BoundTenantId();
            if (tenantId is null)
                return new BearerError(409, "Unknown tenant", "Mailbox operations require a tenant-bound token.");

            // The principal must also be a member of the bound tenant, or the call answers 403.
            if (!await host.IsPrincipalInBoundTenantAsync(principal!))
                return new BearerError(403, "Principal not in tenant", $"Principal '{trimmed}' is not a member of tenant '{tenantId}'.");

            return null;
        }

        // A missing or unparseable query value gives null; a parsed one is read as UTC when it has
        // no offset and converted to UTC when it has one.
        static DateTime? ParseOptionalUtc(IQueryCollection q, string name) =>
            q.TryGetValue(name, out var raw) &&
            DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    /// <summary>
    /// Builds an error response whose JSON body holds a title and detail, serialized with the
    /// source-generated context and sent as UTF-8 bytes with the given status.
    /// </summary>
    private static IResult Problem(int statusCode, string title, string detail)
    {
        string body = JsonSerializer.Serialize(new ProblemPayload(title, detail), MailJsonContext.Default.ProblemPayload);
        return new TextMimeResult(statusCode, "application/json", Encoding.UTF8.GetBytes(body));
    }

    /// <summary>
    /// Looks up metadata for the static type T from the registered resolver, so any type passed
    /// here needs a JsonSerializable entry on MailJsonContext.
    /// </summary>
    private static IResult Json<T>(T body, HttpContext context)
    {
        var resolver = context.RequestServices.GetRequiredService<IJsonTypeInfoResolver>();
        return Results.Json(body, resolver.GetTypeInfo(typeof(T), MailJsonContext.Default.Options)!)!;
    }

    /// <summary>
    /// Status, title and detail for a refused gate check; the handlers turn it into a problem
    /// response through Problem.
    /// </summary>
    internal sealed record BearerError(int StatusCode, string Title, string Detail);

    /// <summary>
    /// Trims and lower-cases the input before matching, so " Shared " gives Shared; anything
    /// unrecognized gives null.
    /// </summary>
    private static MailboxKind? ParseMailboxKind(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "user" => MailboxKind.User,
        "shared" => MailboxKind.Shared,
        "room" => MailboxKind.Room,
        "group" => MailboxKind.Group,
        _ => null,
    };
}

/// <summary>
/// Lower-case property names make the serialized keys "title" and "detail" directly.
/// </summary>
internal sealed record ProblemPayload(string title, string detail);

// Source-generated metadata for every request and response type used above; camelCase naming
// applies to all of them, and request body binding uses this same context.
[JsonSerializable(typeof(MailboxRequestListResponse))]
[JsonSerializable(typeof(MailboxRequestDto))]
[JsonSerializable(typeof(AllowlistResponse))]
[JsonSerializable(typeof(AllowlistPutRequest))]
[JsonSerializable(typeof(AliasesResponse))]
[JsonSerializable(typeof(AliasesPutRequest))]
[JsonSerializable(typeof(MemberDto))]
[JsonSerializable(typeof(FolderDto))]
[JsonSerializable(typeof(FolderListResponse))]
[JsonSerializable(typeof(FolderCreateRequest))]
[JsonSerializable(typeof(FolderPatchRequest))]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ProblemPayload))]
[JsonSerializable(typeof(CreateUserRequest))]
[JsonSerializable(typeof(PatchMailboxRequest))]
[JsonSerializable(typeof(IssuedTokenDto))]
[JsonSerializable(typeof(MailTokenListItemDto))]
[JsonSerializable(typeof(MailTokenListResponse))]
[JsonSerializable(typeof(MailboxSwitchDto))]
[JsonSerializable(typeof(MailboxListResponse))]
[JsonSerializable(typeof(UserListResponse))]
[JsonSerializable(typeof(MailboxDetail))]
[JsonSerializable(typeof(MailboxProfile))]
[JsonSerializable(typeof(MessageDto))]
[JsonSerializable(typeof(RecipientDto))]
[JsonSerializable(typeof(MessageListResponse))]
[JsonSerializable(typeof(PatchMessageRequest))]
[JsonSerializable(typeof(MoveMessageRequest))]
[JsonSerializable(typeof(ComposeMessageDto))]
[JsonSerializable(typeof(SendMailRequest))]
[JsonSerializable(typeof(SendMailResponse))]
[JsonSerializable(typeof(BodyResponse))]
[JsonSerializable(typeof(DeltaItemDto))]
[JsonSerializable(typeof(DeltaResponse))]
[JsonSerializable(typeof(CalendarEventDto))]
[JsonSerializable(typeof(EventListResponse))]
[JsonSerializable(typeof(AttachmentDto))]
[JsonSerializable(typeof(AttachmentListResponse))]
[JsonSerializable(typeof(AddAttachmentRequest))]
[JsonSerializable(typeof(WellKnownMail))]
[JsonSerializable(typeof(CalendarAttendeeDto))]
[JsonSerializable(typeof(CreateEventRequest))]
[JsonSerializable(typeof(PatchEventRequest))]
[JsonSerializable(typeof(IReadOnlyList<MemberDto>))]
[JsonSerializable(typeof(OutboundStatusResponse))]
[JsonSerializable(typeof(OutboundProbeRequest))]
[JsonSerializable(typeof(OutboundProbeResponse))]
[JsonSerializable(typeof(MailDomainDto))]
[JsonSerializable(typeof(MailDomainListResponse))]
[JsonSerializable(typeof(PutMailDomainRequest))]
[JsonSerializable(typeof(CreateMailboxRequestBody))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class MailJsonContext : JsonSerializerContext;
