/*
 * Maps the domain and DNS endpoints: provider status and credential storage, managed-domain
 * listing, availability checks, attach or register, forget, and DNS record list, upsert, delete
 * and point-at. Every handler first calls ApiHelpers.AuthorizeAsync with Permission.ManageDomains
 * and returns its deny result unchanged when one comes back. Routes scoped to one domain's DNS go
 * through ResolveAsync, which turns an id or name into an accessible stored domain plus a DNS
 * provider, or into a ready-made error result. Registrar failures become 502 and DNS provider
 * failures become 424, and mutations write an audit entry through ApiHelpers.AuditAsync.
 */
using System.Net.Sockets;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Data;
using Elvitia.Srv.Domains;
using Elvitia.Srv.Domains.Cloudflare;
using Elvitia.Srv.Domains.GoDaddy;

namespace Elvitia.Srv.Control.Api;

/// <summary>
/// /api/v1/* — the domains and DNS half of the surface.
///
/// EVERY route is a permission route. There is no bare route here.
/// </summary>
internal static class DomainApi
{
    /// <summary>
    /// Extension entry point that adds all three route groups to the given builder; paths here are
    /// relative, and the Created location below assumes the builder sits under /api/v1.
    /// </summary>
    public static void MapDomains(this IEndpointRouteBuilder api)
    {
        MapProviders(api);
        MapDomainRecords(api);
        MapDns(api);
    }

    // ---- providers (credentials) ---------------------------------------------------------

    private static void MapProviders(IEndpointRouteBuilder api)
    {
        // Returns one list holding DNS providers first, then registrars, each tagged by Kind;
        // despite its name, dnsProviders collects both kinds, and each IsConfiguredAsync is
        // awaited one after another.
        api.MapGet("/providers", async (HttpContext context, DnsProviderRegistry dns,
            RegistrarRegistry registrars, CancellationToken cancellationToken) =>
        {
            var (_, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            var dnsProviders = new List<ProviderStatus>();
            foreach (var p in dns.All)
                dnsProviders.Add(new ProviderStatus { Provider = p.Provider, Kind = "dns", Configured = await p.IsConfiguredAsync(cancellationToken) });
            foreach (var r in registrars.All)
                dnsProviders.Add(new ProviderStatus { Provider = r.Provider, Kind = "registrar", Configured = await r.IsConfiguredAsync(cancellationToken) });

            return Results.Ok(dnsProviders);
        });

        // Store credentials WITHOUT exercising them against the provider.
        api.MapPut("/providers/{provider}/credentials", async (HttpContext context, ISrvStore store,
            string provider, Dictionary<string, string> credentials, CancellationToken cancellationToken) =>
        {
            // The principal is kept here, unlike the status route, because the audit entry needs
            // it.
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;
            // An empty body is rejected before any write, so nothing is stored or audited for it.
            if (credentials.Count == 0) return ApiHelpers.Invalid("No credentials supplied.");

            // Each key/value pair is a separate store call; the provider name comes straight from
            // the route and is not checked against either registry here.
            foreach (var (key, value) in credentials)
                await store.Domains.SetProviderSecretAsync(provider, key, value, cancellationToken);

            // Only key names go into the audit details and the response, never the secret values.
            await ApiHelpers.AuditAsync(store, principal, "provider.credentials.set", "provider", provider,
                true, new { keys = credentials.Keys.ToArray() }, cancellationToken);
            return Results.Ok(new { provider, keys = credentials.Keys.ToArray() });
        });
    }

    // ---- domains -------------------------------------------------------------------------

    private static void MapDomainRecords(IEndpointRouteBuilder api)
    {
        api.MapGet("/domains", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            // On success, every stored domain is listed and then filtered per row by
            // ApiHelpers.CanAccessDomain, so callers see only the names they may touch.
            return deny ?? Results.Ok((await store.Domains.ListAsync(cancellationToken)).Where(d => ApiHelpers.CanAccessDomain(principal, d)).ToList());
        });

        api.MapGet("/domains/available", async (HttpContext context, RegistrarRegistry registrars,
            string domain, CancellationToken cancellationToken) =>
        {
            var (_, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            // The registrar is whichever one the registry reports as configured; without one the
            // check cannot run and the route answers 503.
            var registrar = await registrars.FindConfiguredAsync(cancellationToken);
            if (registrar is null) return ApiHelpers.Problem(503, "no_registrar", "No registrar is configured. Add credentials under /api/v1/providers.");

            // Only RegistrarException is turned into a 502 carrying its message; other exceptions
            // are not caught here.
            try { return Results.Ok(await registrar.CheckAsync(domain, cancellationToken)); }
            catch (RegistrarException ex) { return ApiHelpers.Problem(502, "registrar_error", ex.Message); }
        });

        // Attach an existing name, or buy-and-attach a new one.
        api.MapPost("/domains", async (HttpContext context, ISrvStore store, RegistrarRegistry registrars,
            MailSiteDomainBinder mailDomains, AttachDomainRequest request, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;
            if (string.IsNullOrWhiteSpace(request.Name)) return ApiHelpers.Invalid("A domain name is required.");
            // The duplicate check runs before the register branch, so a name already on record
            // never reaches the registrar and yields 409 instead.
            if (await store.Domains.FindByNameAsync(request.Name, cancellationToken) is not null)
                return ApiHelpers.Conflict($"'{request.Name}' is already known.");

            ManagedDomain domain;
            // Register=true buys the name through the configured registrar, which returns the
            // ManagedDomain; otherwise a local record is built without contacting any provider.
            if (request.Register)
            {
                var registrar = await registrars.FindConfiguredAsync(cancellationToken);
                if (registrar is null) return ApiHelpers.Problem(503, "no_registrar", "No registrar is configured, so nothing can be registered.");
                // A registration is refused with 400 when no registrant contact is given, before
                // the registrar is called.
                if (request.Contact is null) return ApiHelpers.Invalid("Registration needs a registrant contact; ICANN requires it be real.");

                try
                {
                    // Missing nameservers are sent as an empty array rather than null.
                    domain = await registrar.RegisterAsync(new DomainRegistration
                    {
                        Domain = request.Name, Years = request.Years, AutoRenew = request.AutoRenew,
                        Nameservers = request.Nameservers ?? Array.Empty<string>(), Contact = request.Contact,
                    }, cancellationToken);
                }
                catch (RegistrarException ex)
                {
                    // A failed purchase is audited with success=false before the 502 is returned,
                    // so the attempt stays on record.
                    await ApiHelpers.AuditAsync(store, principal, "domain.register", "domain", request.Name, false, new { error = ex.Message }, cancellationToken);
                    return ApiHelpers.Problem(502, "registrar_error", ex.Message);
                }
            }
            else
            {
                // An attached name gets a fresh id in "n" format (32 hex digits, no hyphens) and
                // starts as Active.
                domain = new ManagedDomain
                {
                    Id = Guid.NewGuid().ToString("n"), Name = request.Name, DnsProvider = request.DnsProvider,
                    Status = DomainStatus.Active, SiteId = request.SiteId,
                };
            }

            // The mailbox an attached name belongs to: the caller names it when it acts for a
            // mailbox holder; otherwise the signed-in account, else the site's holder. A null
            // result clears whatever was there before.
            var accountId = await ResolveMailboxAccountAsync(store, request, principal, cancellationToken)
                .ConfigureAwait(false);
            // The with-expression layers request values over whatever the branch produced: a
            // supplied DnsProvider wins, else the registrar's value stays; SiteId is always taken
            // from the request, even when null; AccountId comes from ResolveMailboxAccountAsync.
            var saved = await store.Domains.UpsertAsync(domain with
            {
                DnsProvider = request.DnsProvider ?? domain.DnsProvider, SiteId = request.SiteId,
                AccountId = accountId,
            }, cancellationToken);
            // The audit action distinguishes a purchase from a plain attach, and it uses the id
            // returned by the store.
            await ApiHelpers.AuditAsync(store, principal, request.Register ? "domain.register" : "domain.attach",
                "domain", saved.Id, true, new { saved.Name }, cancellationToken);
            // The mail binder is called only after the row is saved and only when a mailbox
            // account was resolved.
            if (!string.IsNullOrWhiteSpace(saved.AccountId))
            {
                // Mail host learns this name before the site is linked.
                await mailDomains.AttachAsync(saved.Name, saved.AccountId, cancellationToken).ConfigureAwait(false);
            }
            // Answers 201 with a location built from the saved id.
            return Results.Created($"/api/v1/domains/{saved.Id}", saved);
        });

        api.MapDelete("/domains/{id}", async (HttpContext context, ISrvStore store, string id,
            CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;
            // Accept either the managed row's id or the domain name, as ResolveAsync does.
            var domain = await store.Domains.GetAsync(id, cancellationToken)
                         ?? await store.Domains.FindByNameAsync(id, cancellationToken);
            // Missing, inaccessible, and failed-delete cases all return the same 404, so another
            // account's domain reads as unknown; short-circuiting means DeleteAsync runs only
            // after the access check passes.
            if (domain is null || !ApiHelpers.CanAccessDomain(principal, domain) || !await store.Domains.DeleteAsync(domain.Id, cancellationToken)) return ApiHelpers.NotFound("domain", id);
            await ApiHelpers.AuditAsync(store, principal, "domain.forget", "domain", domain.Id, true, null, cancellationToken);
            return Results.NoContent();
        });
    }

    // ---- DNS records ----------------------------------------------------------------------

    private static void MapDns(IEndpointRouteBuilder api)
    {
        // Lists the zone's records from the resolved provider; a DnsProviderException becomes 424.
        api.MapGet("/domains/{id}/dns", async (HttpContext context, ISrvStore store,
            DnsProviderRegistry providers, string id, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            var (domain, provider, miss) = await ResolveAsync(store, providers, principal, id, cancellationToken);
            // When miss is null, ResolveAsync has set both domain and provider, which is why the
            // null-forgiving operators below hold.
            if (miss is not null) return miss;

            try { return Results.Ok(await provider!.ListAsync(domain!.Name, cancellationToken: cancellationToken)); }
            catch (DnsProviderException ex) { return ApiHelpers.Problem(424, "dns_error", ex.Message); }
        });

        api.MapPost("/domains/{id}/dns", async (HttpContext context, ISrvStore store, DnsProviderRegistry providers,
            string id, DnsRecord record, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            var (domain, provider, miss) = await ResolveAsync(store, providers, principal, id, cancellationToken);
            if (miss is not null) return miss;

            try
            {
                var saved = await provider!.UpsertAsync(domain!.Name, record, cancellationToken);
                // The audit keeps the record's name and type as text, not its value.
                await ApiHelpers.AuditAsync(store, principal, "dns.upsert", "domain", domain.Id, true, new { record.Name, type = record.Type.ToString() }, cancellationToken);
                return Results.Ok(saved);
            }
            catch (DnsProviderException ex) { return ApiHelpers.Problem(424, "dns_error", ex.Message); }
        });

        api.MapDelete("/domains/{id}/dns/{recordId}", async (HttpContext context, ISrvStore store, DnsProviderRegistry providers,
            string id, string recordId, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            var (domain, provider, miss) = await ResolveAsync(store, providers, principal, id, cancellationToken);
            if (miss is not null) return miss;

            var deleted = await provider!.DeleteAsync(domain!.Name, recordId, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "dns.delete", "domain", domain.Id, true, new { recordId }, cancellationToken);
            // The provider's boolean picks between 204 and a 404 naming the record id.
            return deleted ? Results.NoContent() : ApiHelpers.NotFound("record", recordId);
        });

        // Point a domain's A (or AAAA) records at a reachable address.
        api.MapPost("/domains/{id}/point-at", async (HttpContext context, ISrvStore store, DnsProviderRegistry providers,
            string id, PointAtRequest request, CancellationToken cancellationToken) =>
        {
            var (principal, deny) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageDomains, cancellationToken);
            if (deny is not null) return deny;

            var (domain, provider, miss) = await ResolveAsync(store, providers, principal, id, cancellationToken);
            if (miss is not null) return miss;

            // The address is parsed before any record is written, so bad input never reaches the
            // provider.
            if (!System.Net.IPAddress.TryParse(request.Address, out var address))
                return ApiHelpers.Invalid($"'{request.Address}' is not an IP address.");

            var type = address.AddressFamily == AddressFamily.InterNetworkV6 ? DnsRecordType.AAAA : DnsRecordType.A;
            try
            {
                var records = new List<DnsRecord>();
                // Without explicit names, the apex "@" and "www" are written; each name is
                // upserted in turn with a 300-second TTL, so a failure on a later name comes after
                // earlier upserts were already sent.
                foreach (var name in request.Names ?? new[] { "@", "www" })
                    records.Add(await provider!.UpsertAsync(domain!.Name, new DnsRecord
                    {
                        Name = name, Type = type, Value = address.ToString(), TtlSeconds = 300, Proxied = request.Proxied,
                    }, cancellationToken));

                // The response lists what the provider returned for each upsert, in request order.
                await ApiHelpers.AuditAsync(store, principal, "dns.point-at", "domain", domain!.Id, true, new { request.Address }, cancellationToken);
                return Results.Ok(records);
            }
            catch (DnsProviderException ex) { return ApiHelpers.Problem(424, "dns_error", ex.Message); }
        });
    }

    // ---- shared resolution -----------------------------------------------------------------

    private static async Task<(ManagedDomain? Domain, IDnsProvider? Provider, IResult? Miss)> ResolveAsync(
        ISrvStore store, DnsProviderRegistry providers, Principal principal, string id, CancellationToken cancellationToken)
    {
        // Accept either the managed row's id or the domain name; another account's reads as unknown.
        var domain = await store.Domains.GetAsync(id, cancellationToken)
                     ?? await store.Domains.FindByNameAsync(id, cancellationToken);
        // Looks up by row id first, then by domain name; a domain the principal cannot access is
        // reported exactly like a missing one.
        if (domain is null || !ApiHelpers.CanAccessDomain(principal, domain)) return (null, null, ApiHelpers.NotFound("domain", id));

        // The domain's own provider is preferred; when Find yields nothing, any configured
        // provider is used instead.
        var provider = providers.Find(domain.DnsProvider) ?? await providers.FindConfiguredAsync(cancellationToken);
        // The domain is still returned with the 503 result, but callers only check miss and return
        // it.
        if (provider is null) return (domain, null, ApiHelpers.Problem(503, "no_dns_provider", "No DNS provider is configured. Add credentials under /api/v1/providers."));

        return (domain, provider, null);
    }

    /// <summary>
    /// Which mailbox a newly attached domain belongs to. An explicit account id wins.
    /// Otherwise the caller's own account when they hold one, else the site's holder.
    /// Returns null when neither exists, which clears any earlier assignment rather than
    /// leaving the name pointed at a stale account.
    /// </summary>
    private static async Task<string?> ResolveMailboxAccountAsync(ISrvStore store, AttachDomainRequest request,
        Principal principal, CancellationToken cancellationToken)
    {
        // For example, an AccountId of " acct7 " comes back as "acct7"; an explicit value ends the
        // search before the principal or the site is consulted.
        if (!string.IsNullOrWhiteSpace(request.AccountId))
            return request.AccountId.Trim();

        if (!string.IsNullOrWhiteSpace(principal.AccountId))
            return principal.AccountId.Trim();

        // The site is looked up only when a SiteId was sent; no SiteId means null straight away.
        if (string.IsNullOrWhiteSpace(request.SiteId)) return null;
        var site = await store.Sites.GetAsync(request.SiteId, cancellationToken).ConfigureAwait(false);
        // A site that is missing, or one without an account, also yields null.
        return string.IsNullOrWhiteSpace(site?.AccountId) ? null : site.AccountId.Trim();
    }
}
