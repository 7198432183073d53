/*
 * Registers the mail service's HTTP API under /v1 on an ASP.NET Core WebApplication. The routes
 * cover domain registration, mailbox provisioning and membership, tokens, mailbox requests, and
 * mail, folder, attachment, calendar, allowlist and alias operations. Caller identity comes from
 * HttpContext.Items entries ("mail.principal", "mail.account", "mail.admin") that are set before a
 * handler runs, and helpers such as IsAdmin, CallerAccount, PersonalMailboxId and MaxAccess turn
 * those entries into decisions. The same mail logic is reached two ways: "/v1/me" routes find the
 * caller's own personal mailbox through RequireMailbox, and "/v1/mailboxes/{mailboxId}" routes
 * open a granted mailbox through OpenMailbox. Both then call shared helpers such as CreateFolder
 * or PatchMessage. Refusals and store exceptions become JSON ProblemPayload bodies, with each
 * route choosing its own status code.
 */
using AlnoVio.Execution;
using AlnoVio.Values;
using Elvitia.Mail.Store;
using Elvitia.Mail.Smtp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host;

/// <summary>The mail HTTP API.</summary>
public static class MailApi
{
    /// <summary>Maps the API (`/v1`).</summary>
    public static void MapMailApi(this WebApplication app, MailboxStore store, ServeOptions options, TokenBook tokens)
    {
        // The four dependencies are captured by every route lambda below. Checking them here makes
        // a null fail when the routes are mapped, rather than later as a NullReferenceException
        // inside the first request that uses it.
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tokens);

        // PUT /v1/domains registers a domain for an account, or registers it again. The steps run
        // in a fixed order: the host gate, the choice of account, the refusal of a domain held by
        // someone else, and then the upsert.
        app.MapPut("/v1/domains", (HttpContext context, PutMailDomainRequest body) =>
        {
            // CanHost is the gate used by most management routes. A caller who fails it gets 403
            // before the request body is looked at.
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }

            // A non-blank body.AccountId is taken as given; otherwise the caller's own account is
            // used. For example, an admin sending AccountId "a2" keeps "a2", but a non-admin
            // sending "a2" has it replaced by their own account in the next check.
            var account = string.IsNullOrWhiteSpace(body.AccountId) ? CallerAccount(context) : body.AccountId;
            if (!IsAdmin(context) || string.IsNullOrWhiteSpace(account))
            {
                // An owner attaches to their own account; an administrator may name one.
                account = CallerAccount(context);
            }
            // The account is still blank when the caller has no "mail.account" item and named
            // none, for example an administrator with no account who left AccountId empty.
            if (string.IsNullOrWhiteSpace(account))
            {
                return Problem(context, StatusCodes.Status400BadRequest, "account_required", "Sign in with an account.");
            }
            // A domain another account already registered stays with that account; only its owner
            // or an administrator may claim it again.
            if (MailDomains.Get(store.Database, body.Domain) is not null && !MailConsole.CanUseDomain(store, context, body.Domain))
            {
                // This refusal happens only when the domain row already exists and CanUseDomain
                // rejects the caller. An unregistered domain skips the check and is claimed by the
                // upsert below.
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "This domain is not yours.");
            }
            try
            {
                // Upsert writes the domain with the chosen account and the current UTC time. A
                // malformed domain name comes back from the store as ArgumentException, which the
                // catch below turns into 400 invalid_domain carrying the store's message.
                var row = MailDomains.Upsert(store.Database, body.Domain, account, DateTimeOffset.UtcNow);
                // Responses are serialized through the source-generated MailJsonContext type info
                // for each DTO type, so a new DTO needs an entry there before it can be returned.
                return Results.Json(ToDomainDto(row), MailJsonContext.Default.MailDomainDto);
            }
            catch (ArgumentException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "invalid_domain", ex.Message);
            }
        });

        app.MapGet("/v1/domains", (HttpContext context) =>
        {
            // An account sees its own domains; an administrator sees them all.
            var account = IsAdmin(context) ? null : CallerAccount(context);
            // A non-admin without an account item has account null at this point. Without this
            // check, that null would reach List exactly as an administrator's null does, and the
            // caller would be given the unfiltered list.
            if (!IsAdmin(context) && account is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Admin role or account identity required.");
            }
            // List filters by the account when one is given. An administrator passes null and gets
            // every registered domain.
            var items = MailDomains.List(store.Database, account).Select(ToDomainDto).ToList();
            return Results.Json(new MailDomainListResponse { Items = items }, MailJsonContext.Default.MailDomainListResponse);
        });

        // DELETE /v1/domains/{domain}. Unlike PUT, CanUseDomain runs here whether or not the
        // domain is registered, so its answer for an unknown domain decides between 403 and a
        // delete.
        app.MapDelete("/v1/domains/{domain}", (HttpContext context, string domain) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            if (!MailConsole.CanUseDomain(store, context, domain))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "This domain is not yours.");
            }

            // The route returns 204 without reporting whether a row was actually removed, so
            // deleting an unknown domain that passes the checks also gives 204.
            MailDomains.Delete(store.Database, domain);
            return Results.NoContent();
        });

        // POST /v1/users provisions a mailbox of kind shared, personal or bot, optionally putting
        // a bot mailbox into allowlist mode. It responds with 201 and the mailbox profile.
        app.MapPost("/v1/users", (HttpContext context, CreateUserRequest body) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }

            try
            {
                // ResolveDomain maps the requested domain, which may be blank, to the domain
                // actually used. An ArgumentException thrown here is caught below as 400
                // invalid_mailbox.
                var domain = options.ResolveDomain(body.Domain);
                // RefuseUse returns null when the caller may put mailboxes on the domain, or a
                // refusal message that is sent back unchanged as 403 domain_forbidden.
                var conflict = MailDomains.RefuseUse(store.Database, domain, CallerAccount(context), IsAdmin(context));
                if (conflict is not null)
                {
                    return Problem(context, StatusCodes.Status403Forbidden, "domain_forbidden", conflict);
                }

                string id;
                // The kind is compared case-insensitively, so "Shared" and "SHARED" take this
                // branch as well.
                if (string.Equals(body.Kind, "shared", StringComparison.OrdinalIgnoreCase))
                {
                    // ParseMembers drops entries with an unreadable access level or a blank
                    // principal. A body made only of such entries therefore yields zero members
                    // and the 400 below, not a memberless shared mailbox.
                    var members = ParseMembers(body.Members);
                    if (members.Count == 0)
                    {
                        return Problem(context, StatusCodes.Status400BadRequest, "members_required", "A shared mailbox needs members.");
                    }

                    // DisplayName falls back to LocalPart only when it is null. An empty string is
                    // passed through as given.
                    id = MailboxProvisioner.CreateShared(store.Database, body.LocalPart, domain,
                        body.DisplayName ?? body.LocalPart, members, DateTimeOffset.UtcNow);
                }
                else if (string.Equals(body.Kind, "personal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(body.Kind, "bot", StringComparison.OrdinalIgnoreCase))
                {
                    // An agent's mailbox is a personal one owned by its own principal; `bot`
                    // is what lets `allowlistOnly` below apply.
                    var principal = body.Principal;
                    // Personal and bot mailboxes belong to a principal, so a blank one is refused
                    // before anything is written.
                    if (string.IsNullOrWhiteSpace(principal))
                    {
                        return Problem(context, StatusCodes.Status400BadRequest, "principal_required", "Personal mailboxes need a principal.");
                    }

                    // body.Kind is passed exactly as the client spelled it, such as "Bot" or
                    // "bot". The null-forgiving operator holds because one of the two Equals
                    // checks above matched.
                    id = MailboxProvisioner.CreatePersonal(store.Database, body.LocalPart, domain,
                        body.DisplayName ?? body.LocalPart, principal, DateTimeOffset.UtcNow, body.Kind!);
                }
                else
                {
                    // Any other kind, including a null Kind, ends here, and no mailbox row is
                    // created.
                    return Problem(context, StatusCodes.Status400BadRequest, "invalid_kind", "kind must be personal, bot, or shared.");
                }

                // AllowlistOnly takes effect only when the store classifies the new mailbox as a
                // bot. For personal and shared mailboxes the flag is ignored without an error.
                if (body.AllowlistOnly && MailboxAllowlist.IsBotMailbox(store.Database, id))
                {
                    MailboxAllowlist.SetMode(store.Database, id, "allowlist");
                }

                // The profile is read back from the store, so the response shows the canonical
                // address, the aliases and any defaults the provisioner applied.
                var profile = ReadMailbox(store, id);
                return Results.Json(profile, MailJsonContext.Default.MailboxProfile, statusCode: StatusCodes.Status201Created);
            }
            catch (InvalidOperationException ex)
            {
                // Every InvalidOperationException from the block above is reported as 409
                // mailbox_exists, whatever its message says.
                return Problem(context, StatusCodes.Status409Conflict, "mailbox_exists", ex.Message);
            }
            catch (ArgumentException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "invalid_mailbox", ex.Message);
            }
        });

        // GET /v1/users. ListMailboxIds decides which mailboxes the caller may see. Each id is
        // then expanded with ReadDetail, which runs a mailbox query, a member query and an alias
        // lookup for every mailbox listed.
        app.MapGet("/v1/users", (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            var items = MailConsole.ListMailboxIds(store, context).Select(id => ReadDetail(store, id)).ToList();
            return Results.Json(new UserListResponse { Items = items }, MailJsonContext.Default.UserListResponse);
        });

        // PATCH /v1/users/{id}. Permission is checked before existence, so for an unknown id the
        // outcome of CanManageMailbox decides between 403 and 404.
        app.MapPatch("/v1/users/{id}", (HttpContext context, string id, PatchMailboxRequest body) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // KindOf returns null for an unknown mailbox id. This file uses it as the existence
            // check before ReadMailbox, which expects the row to exist.
            if (MailboxAcl.KindOf(store.Database, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Mailbox not found.");
            }

            // A blank or whitespace display name is ignored instead of clearing the current name.
            if (!string.IsNullOrWhiteSpace(body.DisplayName))
            {
                MailboxProvisioner.SetDisplayName(store.Database, id, body.DisplayName!);
            }
            // Disabled is nullable. Only an explicit true or false changes the flag, and the
            // pattern binds that value to disabled.
            if (body.Disabled is { } disabled)
            {
                try
                {
                    // When SetDisabled refuses, the route returns 409 domain_not_hosted, but a
                    // display name changed just above has already been written and stays changed.
                    MailboxProvisioner.SetDisabled(store.Database, id, disabled);
                }
                catch (InvalidOperationException ex)
                {
                    return Problem(context, StatusCodes.Status409Conflict, "domain_not_hosted", ex.Message);
                }
            }

            // The detail is read after both updates, so it reflects whatever was actually stored.
            var detail = ReadDetail(store, id);
            return Results.Json(detail, MailJsonContext.Default.MailboxDetail);
        });

        // DELETE /v1/users/{id}. The blob directory is handed to the provisioner together with the
        // database, because message content can live in files outside the database.
        app.MapDelete("/v1/users/{id}", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            if (MailboxAcl.KindOf(store.Database, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Mailbox not found.");
            }
            MailboxProvisioner.Delete(store.Database, id, store.BlobsDirectory);
            return Results.NoContent();
        });

        app.MapGet("/v1/users/{id}", (HttpContext context, string id) =>
        {
            // Callers with read access may read; only callers who can manage the mailbox may
            // change things above.
            if (!MailConsole.CanManageMailbox(store, context, id) && MaxAccess(store, context, id) < MailboxAccess.Reader)
            {
                // This is reached when the caller neither manages the mailbox nor holds at least
                // Reader access. The comparison relies on MailboxAccess values being ordered, with
                // higher grants comparing greater.
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            if (MailboxAcl.KindOf(store.Database, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Mailbox not found.");
            }
            var detail = ReadDetail(store, id);
            return Results.Json(detail, MailJsonContext.Default.MailboxDetail);
        });

        // POST /v1/users/{id}/tokens issues a token whose principal is "mailbox:" followed by the
        // mailbox's canonical address. A request made with that token is mapped back to this
        // mailbox by the "mailbox:" branch of PersonalMailboxId.
        app.MapPost("/v1/users/{id}/tokens", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            if (MailboxAcl.KindOf(store.Database, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Mailbox not found.");
            }

            var profile = ReadMailbox(store, id);
            var principal = $"mailbox:{profile.Address}";
            // isAdmin is fixed to false, so a token minted by an administrator for a mailbox does
            // not carry the admin flag. The issuing caller's account is recorded on the token.
            var token = tokens.Issue(principal, CallerAccount(context), isAdmin: false);
            return Results.Json(
                new IssuedTokenDto { Token = token, Principal = principal },
                MailJsonContext.Default.IssuedTokenDto,
                statusCode: StatusCodes.Status201Created);
        });

        // POST /v1/tokens issues a token for the caller's own identity, not for a mailbox chosen
        // by id.
        app.MapPost("/v1/tokens", (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // TokenPrincipal strips a leading "mailbox:" and returns null for "role:admin". An
            // administrator with no other principal therefore gets a "role:admin" token, and a
            // non-admin with no principal gets the 400 below.
            var principal = TokenPrincipal(context) ?? (IsAdmin(context) ? "role:admin" : null);
            if (string.IsNullOrWhiteSpace(principal))
            {
                return Problem(context, StatusCodes.Status400BadRequest, "principal_required", "Sign in first.");
            }
            // The admin flag is copied from the current request, so only an administrator can mint
            // an admin token here.
            var token = tokens.Issue(principal, CallerAccount(context), IsAdmin(context));
            return Results.Json(
                new IssuedTokenDto { Token = token, Principal = principal },
                MailJsonContext.Default.IssuedTokenDto,
                statusCode: StatusCodes.Status201Created);
        });

        app.MapGet("/v1/tokens", (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // The caller's stripped principal is compared to stored principals case-insensitively,
            // while account ids are compared ordinally.
            var me = TokenPrincipal(context);
            var account = CallerAccount(context);
            // The whole token table is loaded and filtered in memory. Administrators see every
            // token; others see tokens whose principal matches theirs or whose account matches
            // their account.
            var items = MailTokens.List(store.Database)
                .Where(t => IsAdmin(context) || string.Equals(t.Principal, me, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.AccountId, account, StringComparison.Ordinal))
                .Select(t => new MailTokenListItemDto
                {
                    Id = t.Id,
                    DisplayPrefix = t.DisplayPrefix,
                    Principal = t.Principal,
                    Address = MailTokens.AddressOf(t.Principal),
                    CreatedUtc = t.CreatedUtc,
                    Revoked = t.Revoked,
                })
                .ToList();
            // Tokens are returned as metadata only: id, display prefix, principal, derived
            // address, creation time and revocation flag. The token value itself is not part of
            // the list.
            return Results.Json(new MailTokenListResponse { Items = items }, MailJsonContext.Default.MailTokenListResponse);
        });

        // DELETE /v1/tokens/{id}. The token is looked up before the ownership check, so an unknown
        // id gives 404 to any caller who passes CanHost.
        app.MapDelete("/v1/tokens/{id}", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            var tok = MailTokens.Get(store.Database, id);
            if (tok is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Token not found.");
            }
            // CanManageToken is given the stored token row, so ownership is judged on what the
            // store records, not on anything in the request.
            if (!MailConsole.CanManageToken(store, context, tok))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // The delete goes through TokenBook, the same object that issues tokens, rather than
            // calling MailTokens directly.
            tokens.Delete(id);
            return Results.NoContent();
        });

        // PUT /v1/users/{id}/members has no CanHost gate. Administrators pass, and so does any
        // caller whose best grant on the mailbox is one that CanManageMembers accepts.
        app.MapPut("/v1/users/{id}/members", (HttpContext context, string id, IReadOnlyList<MemberDto> body) =>
        {
            // MaxAccess takes the highest grant across all of the caller's identities, so a grant
            // held under a bare address counts the same as one held under the "mailbox:"
            // principal.
            if (!IsAdmin(context) && !MailboxAcl.CanManageMembers(MaxAccess(store, context, id)))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            try
            {
                // ParseMembers drops unreadable entries, so the stored list can be shorter than
                // the request body. Store refusals come back as InvalidOperationException and
                // become 409 members_invalid.
                MailboxAcl.ReplaceMembers(store.Database, id, ParseMembers(body), DateTimeOffset.UtcNow);
                var detail = ReadDetail(store, id);
                return Results.Json(detail, MailJsonContext.Default.MailboxDetail);
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status409Conflict, "members_invalid", ex.Message);
            }
        });

        app.MapDelete("/v1/users/{id}/members/{principal}", (HttpContext context, string id, string principal) =>
        {
            // This uses the same permission rule as the PUT above: administrators, or callers
            // whose best grant can manage members.
            if (!IsAdmin(context) && !MailboxAcl.CanManageMembers(MaxAccess(store, context, id)))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            try
            {
                // Refusals by RemoveMember become 409 members_invalid with the store's message.
                MailboxAcl.RemoveMember(store.Database, id, principal);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status409Conflict, "members_invalid", ex.Message);
            }
        });

        // POST /v1/mailbox-requests lets any caller with a principal other than the admin role ask
        // for a mailbox. TokenPrincipal returns null for "role:admin", so such a caller gets 403
        // here.
        app.MapPost("/v1/mailbox-requests", (HttpContext context, CreateMailboxRequestBody body) =>
        {
            var principal = TokenPrincipal(context);
            if (principal is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "A principal is required to request a mailbox.");
            }
            try
            {
                // ResolveRequestDomain uses the named domain, the caller's only domain, or the
                // default mail domain, in that order of preference.
                var domain = ResolveRequestDomain(store.Database, context, options, body.Domain);
                // A visitor may not ask for an address on a domain someone has taken.
                var conflict = MailDomains.RefuseUse(store.Database, domain, CallerAccount(context), IsAdmin(context));
                if (conflict is not null)
                {
                    return Problem(context, StatusCodes.Status403Forbidden, "domain_forbidden", conflict);
                }
                // The request is stored under the stripped principal. A duplicate raises
                // InvalidOperationException, which becomes 409 request_exists.
                var row = MailboxRequests.Create(store.Database, principal, body.LocalPart, body.DisplayName,
                    DateTimeOffset.UtcNow, domain);
                return Results.Json(ToRequestDto(row), MailJsonContext.Default.MailboxRequestDto,
                    statusCode: StatusCodes.Status201Created);
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status409Conflict, "request_exists", ex.Message);
            }
            catch (ArgumentException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "invalid_mailbox", ex.Message);
            }
        });

        // GET /v1/mailbox-requests. The optional status query value is passed straight to List,
        // and each request is then kept only if the caller may use its domain.
        app.MapGet("/v1/mailbox-requests", (HttpContext context, string? status) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // A request with no recorded domain is treated as belonging to options.MailDomain for
            // this check.
            var items = MailboxRequests.List(store.Database, status)
                .Where(r => MailConsole.CanUseDomain(store, context, r.Domain ?? options.MailDomain))
                .Select(ToRequestDto)
                .ToList();
            return Results.Json(new MailboxRequestListResponse { Items = items }, MailJsonContext.Default.MailboxRequestListResponse);
        });

        app.MapPost("/v1/mailbox-requests/{id}/approve", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            try
            {
                // A domain's own console administrator decides every request made against it.
                var pending = MailboxRequests.Get(store.Database, id);
                // A request id that does not exist gives 404 here, before any domain check is
                // made.
                if (pending is null)
                {
                    return Problem(context, StatusCodes.Status404NotFound, "not_found", "Request not found.");
                }
                // The same fallback to options.MailDomain applies here as in the listing, so a
                // request without a domain is decided by whoever may use the default domain.
                if (!MailConsole.CanUseDomain(store, context, pending.Domain ?? options.MailDomain))
                {
                    return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "This request is not on one of your domains.");
                }
                // Approve is given options.MailDomain and returns the id of the new mailbox, which
                // is read back for the 201 response.
                var mailboxId = MailboxRequests.Approve(store.Database, id, options.MailDomain, DateTimeOffset.UtcNow);
                return Results.Json(ReadMailbox(store, mailboxId), MailJsonContext.Default.MailboxProfile,
                    statusCode: StatusCodes.Status201Created);
            }
            catch (KeyNotFoundException)
            {
                // This covers a request that disappears between the Get above and the Approve
                // call.
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Request not found.");
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status409Conflict, "request_invalid", ex.Message);
            }
        });

        app.MapPost("/v1/mailbox-requests/{id}/reject", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
            }
            // When the request exists, its domain is checked first. When it does not exist, Reject
            // reports that itself, and the KeyNotFoundException catch below turns it into 404.
            var pending = MailboxRequests.Get(store.Database, id);
            if (pending is not null && !MailConsole.CanUseDomain(store, context, pending.Domain ?? options.MailDomain))
            {
                return Problem(context, StatusCodes.Status403Forbidden, "forbidden", "This request is not on one of your domains.");
            }
            try
            {
                // An InvalidOperationException from Reject, for example on a request the store
                // will no longer change, becomes 409 request_invalid.
                MailboxRequests.Reject(store.Database, id, DateTimeOffset.UtcNow);
                return Results.NoContent();
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Request not found.");
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status409Conflict, "request_invalid", ex.Message);
            }
        });

        app.MapGet("/v1/me/allowlist", (HttpContext context) =>
        {
            // Read-only personal routes call PersonalMailboxId directly instead of RequireMailbox,
            // because they do not need the sender address that RequireMailbox also loads.
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // The allowlist applies to bot mailboxes only. Any other kind gets 409 from
            // AllowlistJson.
            return AllowlistJson(store, context, mailboxId);
        });

        app.MapPut("/v1/me/allowlist", (HttpContext context, AllowlistPutRequest body) =>
        {
            // RequireMailbox returns true when the request must stop. This inverted sense is
            // shared with OpenMailbox and ResolveWriteMailbox.
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            // The personal route lets the mailbox's own principal replace its allowlist. The
            // shared-surface route adds a CanManageMembers check on top of write access.
            return PutAllowlist(store, context, mailboxId!, body);
        });

        app.MapGet("/v1/me/aliases", (HttpContext context) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            return AliasesJson(store, mailboxId);
        });

        app.MapPut("/v1/me/aliases", (HttpContext context, AliasesPutRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            // Alias refusals from the store come back from PutAliases as 409 alias_conflict.
            return PutAliases(store, context, mailboxId!, body);
        });

        app.MapGet("/v1/me/mailboxes", (HttpContext context) =>
        {
            // Every mailbox the caller holds a grant to, across every identity they are known by.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Items keeps first-seen order: identities in CallerIdentities order, then grants in
            // the order GrantsFor returns them.
            var items = new List<MailboxSwitchDto>();
            // CallerIdentities yields the raw principal, its bare address and the principal of the
            // caller's own mailbox, so grants stored under any of those names are found.
            foreach (var identity in CallerIdentities(store, context))
            {
                foreach (var grant in MailboxAcl.GrantsFor(store.Database, identity))
                {
                    // HashSet.Add returns false for a mailbox id already seen. A mailbox granted
                    // to two identities therefore appears once, showing the access of the first
                    // identity that listed it.
                    if (seen.Add(grant.MailboxId))
                    {
                        items.Add(new MailboxSwitchDto
                        {
                            Id = grant.MailboxId,
                            Address = grant.Address,
                            Kind = grant.Kind,
                            Access = MailboxAcl.Format(grant.Access),
                            DisplayName = grant.DisplayName,
                        });
                    }
                }
            }
            // A caller with no principal has no identities and gets an empty list, not an error.
            return Results.Json(new MailboxListResponse { Items = items }, MailJsonContext.Default.MailboxListResponse);
        });

        app.MapGet("/v1/me", (HttpContext context) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // The profile includes the canonical address, kind, principal, disabled flag and
            // aliases.
            return Results.Json(ReadMailbox(store, mailboxId), MailJsonContext.Default.MailboxProfile);
        });

        app.MapGet("/v1/me/mailFolders", (HttpContext context) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // The folder columns are selected in a fixed order; the row indexes below depend on
            // that order, which ReadFolder and the shared-surface route repeat.
            var rows = MailSql.Query(store.Database,
                "SELECT id, name, well_known, parent_id, unread_count, total_count\n" +
                "FROM folders\n" +
                "WHERE mailbox_id = @id",
                MailSql.P(("@id", MailSql.Str(mailboxId))));
            var items = new List<FolderDto>(rows.Rows.Count);
            foreach (var row in rows.Rows)
            {
                items.Add(new FolderDto
                {
                    Id = row[0].AsString,
                    Name = row[1].AsString,
                    WellKnown = row[2].AsString,
                    ParentId = row[3].AsString,
                    UnreadCount = (int)row[4].AsInt64,
                    TotalCount = (int)row[5].AsInt64,
                });
            }
            // The folder list is returned whole, with no paging.
            return Results.Json(new FolderListResponse { Items = items }, MailJsonContext.Default.FolderListResponse);
        });

        app.MapPost("/v1/me/mailFolders", (HttpContext context, FolderCreateRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            return CreateFolder(store, context, mailboxId!, body);
        });

        app.MapPatch("/v1/me/mailFolders/{id}", (HttpContext context, string id, FolderPatchRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            return PatchFolder(store, context, mailboxId!, id, body);
        });

        app.MapDelete("/v1/me/mailFolders/{id}", (HttpContext context, string id) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            return DeleteFolder(store, context, mailboxId!, id);
        });

        app.MapGet("/v1/me/messages", (HttpContext context, string? folder, int? top, int? skip) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // The page size is clamped. For example, top 120 stays 120, while top 0, top 500 or no
            // top at all all become 50. A missing skip becomes 0; any other skip is passed on as
            // given.
            var limit = top is > 0 and <= 200 ? top.Value : 50;
            // Each listed message is expanded by ToDto, which runs two recipient queries per
            // message.
            var items = MailboxMail.List(store.Database, mailboxId, folder, limit, skip ?? 0)
                .Select(m => ToDto(store, m))
                .ToList();
            return Results.Json(new MessageListResponse { Items = items }, MailJsonContext.Default.MessageListResponse);
        });

        app.MapGet("/v1/me/messages/{id}", (HttpContext context, string id) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // MailboxMail.Get is scoped by mailbox id, so a message id from another mailbox is
            // reported as not found.
            var message = MailboxMail.Get(store.Database, mailboxId, id);
            if (message is not null)
            {
                return Results.Json(ToDto(store, message), MailJsonContext.Default.MessageDto);
            }
            // An unknown id gives 404 not_found with a fixed message.
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        });

        app.MapGet("/v1/me/messages/{id}/raw", (HttpContext context, string id) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // RawMessage does its own existence check and picks between the stored blob and a
            // rebuilt message.
            return RawMessage(store, context, mailboxId, id);
        });

        app.MapGet("/v1/me/messages/{id}/body", (HttpContext context, string id) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // The message is looked up first so that an unknown id gives 404 before GetBody is
            // called.
            if (MailboxMail.Get(store.Database, mailboxId, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
            var stored = MailboxMail.GetBody(store.Database, mailboxId, id);
            // HTML is preferred whenever it is non-empty; otherwise the text part is returned,
            // with "" when the text is null. For example, Html "" and Text "hi" give content type
            // "text" with content "hi".
            var isHtml = !string.IsNullOrEmpty(stored.Html);
            return Results.Json(new BodyResponse
            {
                ContentType = isHtml ? "html" : "text",
                Content = isHtml ? stored.Html! : stored.Text ?? "",
            }, MailJsonContext.Default.BodyResponse);
        });

        app.MapPost("/v1/me/messages", (HttpContext context, ComposeMessageDto body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // The draft is created with the mailbox's own address as sender and the current
                // UTC time, then read back to build the 201 response.
                var id = MailboxMail.CreateDraft(store.Database, mailboxId!, from!, ToOutbound(body), DateTimeOffset.UtcNow);
                var message = MailboxMail.Get(store.Database, mailboxId!, id);
                return Results.Json(ToDto(store, message!), MailJsonContext.Default.MessageDto, statusCode: StatusCodes.Status201Created);
            }
            catch (InvalidOperationException ex)
            {
                // Every InvalidOperationException from drafting becomes 413 quota_or_size,
                // whatever its message.
                return Problem(context, StatusCodes.Status413PayloadTooLarge, "quota_or_size", ex.Message);
            }
        });

        app.MapPatch("/v1/me/messages/{id}", (HttpContext context, string id, PatchMessageRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            // PatchMessage handles both flag changes and draft content replacement.
            return PatchMessage(store, context, mailboxId!, id, body);
        });

        app.MapPost("/v1/me/messages/{id}/reply", (HttpContext context, string id) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            // The reply is created in the caller's mailbox with the caller's address as sender.
            return ReplyMessage(store, context, mailboxId!, id, from!);
        });

        app.MapPost("/v1/me/messages/{id}/move", (HttpContext context, string id, MoveMessageRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            // MoveMessage maps store failures to 404 or 400 move_failed.
            return MoveMessage(store, context, mailboxId!, id, body);
        });

        app.MapDelete("/v1/me/messages/{id}", (HttpContext context, string id) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out _, out var error))
            {
                return error!;
            }
            // DeleteMessage distinguishes a hard delete (204) from the other outcome (200).
            return DeleteMessage(store, context, mailboxId!, id);
        });

        app.MapPost("/v1/me/sendMail", (HttpContext context, SendMailRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // On the personal route the sender argument is null, because the caller sends as
                // their own mailbox. The shared surface passes the acting person's address
                // instead.
                var id = MailboxMail.Send(store.Database, mailboxId!, from!, ToOutbound(body.Message),
                    DateTimeOffset.UtcNow, body.SaveToSentItems, null);
                return Results.Json(new SendMailResponse { Id = id }, MailJsonContext.Default.SendMailResponse, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException ex)
            {
                // The status code is chosen from the exception text. A message containing "quota"
                // or "25 MiB", in any case, gives 413; anything else gives 400. Rewording those
                // store messages changes the status clients see.
                var status = ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                             ex.Message.Contains("25 MiB", StringComparison.OrdinalIgnoreCase)
                    ? StatusCodes.Status413PayloadTooLarge
                    : StatusCodes.Status400BadRequest;
                return Problem(context, status, "send_failed", ex.Message);
            }
        });

        app.MapPost("/v1/me/messages/{id}/send", (HttpContext context, string id) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // SendDraft reports an unknown draft as KeyNotFoundException, which becomes 404.
                // Other refusals become 400 send_failed.
                MailboxMail.SendDraft(store.Database, mailboxId!, id, from!, DateTimeOffset.UtcNow, null);
                return Results.Json(new SendMailResponse { Id = id }, MailJsonContext.Default.SendMailResponse, statusCode: StatusCodes.Status202Accepted);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "send_failed", ex.Message);
            }
        });

        app.MapGet("/v1/me/search", (HttpContext context, string? q, string? folder) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // A missing q is searched as "", and a missing folder is passed on as null.
            return SearchMessages(store, context, mailboxId, q, folder);
        });

        // On this prefix there is no {mailboxId} route value, so the attachment handlers receive a
        // null mailboxId and resolve the mailbox from the caller instead.
        MapAttachments(app, store, "/v1/me/messages/{id}", personal: true);

        app.MapGet("/v1/me/delta", (HttpContext context, long? cursor) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // Delta returns at most 200 change rows after the cursor, each naming a resource, its
            // id, the operation and a sequence number.
            IReadOnlyList<(string Resource, string ResourceId, string Op, long Seq)> rows =
                MailboxMail.Delta(store.Database, mailboxId, cursor ?? 0, 200);
            var items = rows.Select(i => new DeltaItemDto
            {
                Resource = i.Resource,
                ResourceId = i.ResourceId,
                Op = i.Op,
                Seq = i.Seq,
            }).ToList();
            // The next cursor is the Seq of the last returned row, or the input cursor echoed back
            // when nothing changed. For example, cursor 40 with rows ending at Seq 45 returns 45;
            // cursor 40 with no rows returns 40.
            var next = rows.Count == 0 ? (cursor ?? 0) : rows[^1].Seq;
            return Results.Json(new DeltaResponse { Items = items, NextCursor = next }, MailJsonContext.Default.DeltaResponse);
        });

        app.MapGet("/v1/me/events", (HttpContext context, DateTimeOffset? start, DateTimeOffset? end) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            // Missing start or end bounds are filled in by ListEvents.
            return Results.Json(ListEvents(store, mailboxId, start, end), MailJsonContext.Default.EventListResponse);
        });

        app.MapGet("/v1/me/events/{id}", (HttpContext context, string id) =>
        {
            var mailboxId = PersonalMailboxId(store, context);
            if (mailboxId is null)
            {
                return Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                    "No personal mailbox for this principal.");
            }
            return GetEvent(store, context, mailboxId, id);
        });

        app.MapPost("/v1/me/events", (HttpContext context, CreateEventRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            // A null sender marks that the caller acts as their own mailbox; the shared surface
            // passes ActorPersonalAddress instead.
            return CreateEvent(store, context, mailboxId!, from!, body, sender: null);
        });

        app.MapPatch("/v1/me/events/{id}", (HttpContext context, string id, PatchEventRequest body) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            // Event updates receive the mailbox address as organizer and the sendUpdate flag from
            // the body.
            return PatchEvent(store, context, mailboxId!, id, from!, body, sender: null);
        });

        app.MapDelete("/v1/me/events/{id}", (HttpContext context, string id) =>
        {
            if (RequireMailbox(store, context, out var mailboxId, out var from, out var error))
            {
                return error!;
            }
            // Cancelling goes through CancelEvent, which maps an unknown event to 404.
            return CancelEvent(store, context, mailboxId!, id, from!, sender: null);
        });

        // Adds the accept, decline and tentativelyAccept routes under the personal events prefix.
        MapRsvp(app, store, "/v1/me/events/{id}", personal: true);

        // Shared mailboxes: the same surface, opened on a mailbox the caller holds a grant to.
        MapMailboxSurface(app, store, "/v1/mailboxes/{mailboxId}");
    }

    /// <summary>The per-mailbox surface, mounted once per prefix.</summary>
    private static void MapMailboxSurface(WebApplication app, MailboxStore store, string prefix)
    {
        // The mailboxId parameter binds from the {mailboxId} segment of the prefix. Every route
        // here calls OpenMailbox first, with write and send flags matching what the route changes.
        app.MapGet(prefix + "/mailFolders", (HttpContext context, string mailboxId) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error))
            {
                return error!;
            }
            // Same columns and order as the personal folder listing; the indexes below depend on
            // them.
            var rows = MailSql.Query(store.Database,
                "SELECT id, name, well_known, parent_id, unread_count, total_count\n" +
                "FROM folders WHERE mailbox_id = @id",
                MailSql.P(("@id", MailSql.Str(mailboxId))));
            var items = rows.Rows.Select(row => new FolderDto
            {
                Id = row[0].AsString,
                Name = row[1].AsString,
                WellKnown = row[2].AsString,
                ParentId = row[3].AsString,
                UnreadCount = (int)row[4].AsInt64,
                TotalCount = (int)row[5].AsInt64,
            }).ToList();
            return Results.Json(new FolderListResponse { Items = items }, MailJsonContext.Default.FolderListResponse);
        });

        app.MapPost(prefix + "/mailFolders", (HttpContext context, string mailboxId, FolderCreateRequest body) =>
        {
            // Folder changes need write access, so a Reader grant is refused by OpenMailbox.
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            return CreateFolder(store, context, mailboxId, body);
        });

        app.MapPatch(prefix + "/mailFolders/{id}", (HttpContext context, string mailboxId, string id, FolderPatchRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            return PatchFolder(store, context, mailboxId, id, body);
        });

        app.MapDelete(prefix + "/mailFolders/{id}", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            return DeleteFolder(store, context, mailboxId, id);
        });

        // In these expression-bodied routes a true result from OpenMailbox means refusal, and
        // error is returned instead of the listing.
        app.MapGet(prefix + "/allowlist", (HttpContext context, string mailboxId) =>
            OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error)
                ? error!
                : AllowlistJson(store, context, mailboxId));

        // Replacing a shared mailbox's allowlist needs both write access and a grant that can
        // manage members, unless the caller is an administrator.
        app.MapPut(prefix + "/allowlist", (HttpContext context, string mailboxId, AllowlistPutRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            // OpenMailbox has already passed here, so the extra check only separates writers from
            // member managers.
            return IsAdmin(context) || MailboxAcl.CanManageMembers(MaxAccess(store, context, mailboxId))
                ? PutAllowlist(store, context, mailboxId, body)
                : Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
        });

        app.MapGet(prefix + "/aliases", (HttpContext context, string mailboxId) =>
            OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error)
                ? error!
                : AliasesJson(store, mailboxId));

        // Aliases follow the same two-step rule as the allowlist: write access through
        // OpenMailbox, then member management or admin.
        app.MapPut(prefix + "/aliases", (HttpContext context, string mailboxId, AliasesPutRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            return IsAdmin(context) || MailboxAcl.CanManageMembers(MaxAccess(store, context, mailboxId))
                ? PutAliases(store, context, mailboxId, body)
                : Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Owner or admin required.");
        });

        app.MapGet(prefix + "/events", (HttpContext context, string mailboxId, DateTimeOffset? start, DateTimeOffset? end) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error))
            {
                return error!;
            }
            // Event reads need read access only.
            return Results.Json(ListEvents(store, mailboxId, start, end), MailJsonContext.Default.EventListResponse);
        });

        app.MapGet(prefix + "/events/{id}", (HttpContext context, string mailboxId, string id) =>
            OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error)
                ? error!
                : GetEvent(store, context, mailboxId, id));

        app.MapPost(prefix + "/events", (HttpContext context, string mailboxId, CreateEventRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out var from, out var error))
            {
                return error!;
            }
            // The event is organized by the shared mailbox's address (from), while the acting
            // person's own address is passed as sender. That address is null when the actor has no
            // personal mailbox.
            return CreateEvent(store, context, mailboxId, from!, body, ActorPersonalAddress(store, context));
        });

        app.MapPatch(prefix + "/events/{id}", (HttpContext context, string mailboxId, string id, PatchEventRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out var from, out var error))
            {
                return error!;
            }
            // Same from and sender split as event creation.
            return PatchEvent(store, context, mailboxId, id, from!, body, ActorPersonalAddress(store, context));
        });

        app.MapDelete(prefix + "/events/{id}", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out var from, out var error))
            {
                return error!;
            }
            // Same from and sender split as event creation.
            return CancelEvent(store, context, mailboxId, id, from!, ActorPersonalAddress(store, context));
        });

        // The RSVP routes on this surface open the mailbox with send rights and pass the actor's
        // personal address.
        MapRsvp(app, store, prefix + "/events/{id}", personal: false);

        app.MapGet(prefix + "/messages", (HttpContext context, string mailboxId, string? folder, int? top, int? skip) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error))
            {
                return error!;
            }
            // The same clamp as the personal list: 1 to 200 is kept, and anything else becomes 50.
            var limit = top is > 0 and <= 200 ? top.Value : 50;
            var items = MailboxMail.List(store.Database, mailboxId, folder, limit, skip ?? 0)
                .Select(m => ToDto(store, m)).ToList();
            return Results.Json(new MessageListResponse { Items = items }, MailJsonContext.Default.MessageListResponse);
        });

        app.MapGet(prefix + "/messages/{id}", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error))
            {
                return error!;
            }
            // Scoped to the opened mailbox, so an id from another mailbox is reported as not
            // found.
            var message = MailboxMail.Get(store.Database, mailboxId, id);
            return message is null
                ? Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.")
                : Results.Json(ToDto(store, message), MailJsonContext.Default.MessageDto);
        });

        app.MapGet(prefix + "/messages/{id}/raw", (HttpContext context, string mailboxId, string id) =>
            OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error)
                ? error!
                : RawMessage(store, context, mailboxId, id));

        app.MapGet(prefix + "/messages/{id}/body", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error))
            {
                return error!;
            }
            // The existence check comes before GetBody, as on the personal route.
            if (MailboxMail.Get(store.Database, mailboxId, id) is null)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
            var stored = MailboxMail.GetBody(store.Database, mailboxId, id);
            var isHtml = !string.IsNullOrEmpty(stored.Html);
            return Results.Json(new BodyResponse
            {
                ContentType = isHtml ? "html" : "text",
                Content = isHtml ? stored.Html! : stored.Text ?? "",
            }, MailJsonContext.Default.BodyResponse);
        });

        app.MapPost(prefix + "/messages", (HttpContext context, string mailboxId, ComposeMessageDto body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // Drafting needs write access but not send rights, so a writer who cannot send may
                // still prepare drafts.
                var id = MailboxMail.CreateDraft(store.Database, mailboxId, from!, ToOutbound(body), DateTimeOffset.UtcNow);
                return Results.Json(ToDto(store, MailboxMail.Get(store.Database, mailboxId, id)!),
                    MailJsonContext.Default.MessageDto, statusCode: StatusCodes.Status201Created);
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status413PayloadTooLarge, "quota_or_size", ex.Message);
            }
        });

        // A reply is a new draft, so it needs write but not send permission.
        app.MapPost(prefix + "/messages/{id}/reply", (HttpContext context, string mailboxId, string id) =>
            OpenMailbox(store, context, mailboxId, write: true, send: false, out var from, out var error)
                ? error!
                : ReplyMessage(store, context, mailboxId, id, from!));

        app.MapPatch(prefix + "/messages/{id}", (HttpContext context, string mailboxId, string id, PatchMessageRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            // Patching shares PatchMessage with the personal route.
            return PatchMessage(store, context, mailboxId, id, body);
        });

        app.MapPost(prefix + "/messages/{id}/move", (HttpContext context, string mailboxId, string id, MoveMessageRequest body) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            // Moving needs write access.
            return MoveMessage(store, context, mailboxId, id, body);
        });

        app.MapDelete(prefix + "/messages/{id}", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: false, out _, out var error))
            {
                return error!;
            }
            // Deleting needs write access.
            return DeleteMessage(store, context, mailboxId, id);
        });

        app.MapGet(prefix + "/search", (HttpContext context, string mailboxId, string? q, string? folder) =>
            OpenMailbox(store, context, mailboxId, write: false, send: false, out _, out var error)
                ? error!
                : SearchMessages(store, context, mailboxId, q, folder));

        // On this prefix mailboxId comes from the route, and ResolveWriteMailbox passes it to
        // OpenMailbox.
        MapAttachments(app, store, prefix + "/messages/{id}", personal: false);

        app.MapPost(prefix + "/sendMail", (HttpContext context, string mailboxId, SendMailRequest body) =>
        {
            // With send set, OpenMailbox skips its plain write check and applies the send rules
            // instead.
            if (OpenMailbox(store, context, mailboxId, write: true, send: true, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // The acting person's own address is recorded as sender when the caller has a
                // personal mailbox.
                var sender = ActorPersonalAddress(store, context);
                var id = MailboxMail.Send(store.Database, mailboxId, from!, ToOutbound(body.Message),
                    DateTimeOffset.UtcNow, body.SaveToSentItems, sender);
                return Results.Json(new SendMailResponse { Id = id }, MailJsonContext.Default.SendMailResponse, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException ex)
            {
                // Unlike the personal sendMail route, every InvalidOperationException here becomes
                // 400; quota and size failures do not get 413.
                return Problem(context, StatusCodes.Status400BadRequest, "send_failed", ex.Message);
            }
        });

        app.MapPost(prefix + "/messages/{id}/send", (HttpContext context, string mailboxId, string id) =>
        {
            if (OpenMailbox(store, context, mailboxId, write: true, send: true, out var from, out var error))
            {
                return error!;
            }
            try
            {
                // Sending a draft from a shared mailbox uses the same send rules and sender
                // address as sendMail.
                MailboxMail.SendDraft(store.Database, mailboxId, id, from!, DateTimeOffset.UtcNow, ActorPersonalAddress(store, context));
                return Results.Json(new SendMailResponse { Id = id }, MailJsonContext.Default.SendMailResponse, statusCode: StatusCodes.Status202Accepted);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "send_failed", ex.Message);
            }
        });
    }

    /// <summary>
    /// Opens a mailbox for the caller, resolving the caller's access to it. Returns <c>true</c>
    /// when the request is refused, with <paramref name="error"/> set.
    /// </summary>
    /// <param name="write">The caller needs to change the mailbox's folders or saved work.</param>
    /// <param name="send">The caller needs to send as the mailbox.</param>
    /// <param name="from">The address the caller sends as.</param>
    private static bool OpenMailbox(MailboxStore store, HttpContext context, string mailboxId, bool write, bool send, out string? from, out IResult? error)
    {
        // Both out parameters are cleared first, so every return path leaves them in a defined
        // state.
        from = null;
        error = null;
        // The existence check comes before any permission check, so an unknown mailbox gives 404
        // even to a caller with no grants.
        var kind = MailboxAcl.KindOf(store.Database, mailboxId);
        if (kind is null)
        {
            error = Problem(context, StatusCodes.Status404NotFound, "not_found", "Mailbox not found.");
            return true;
        }

        // Administrators return here before any access, write or send check, with from set to the
        // mailbox's address whatever flags were asked for.
        if (IsAdmin(context))
        {
            var profile = ReadMailbox(store, mailboxId);
            from = profile.Address;
            return false;
        }

        // MaxAccess takes the best grant across all of the caller's identities.
        var access = MaxAccess(store, context, mailboxId);
        // Without read access nothing on the mailbox is reachable, whatever write or send flags
        // the route asked for.
        if (!MailboxAcl.CanRead(access))
        {
            error = Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Not a member of this mailbox.");
            return true;
        }
        // When send is set, this write check is skipped and the send rules below decide instead.
        if (write && !send && !MailboxAcl.CanWrite(access))
        {
            error = Problem(context, StatusCodes.Status403Forbidden, "forbidden", "Write not permitted.");
            return true;
        }
        // The send rules depend on the mailbox kind, and kind is compared case-insensitively.
        if (send)
        {
            // On a personal mailbox only the caller whose own personal mailbox is this one may
            // send. For example, a member with write access to a colleague's personal mailbox is
            // refused with from_not_mailbox.
            if (string.Equals(kind, "personal", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(PersonalMailboxId(store, context), mailboxId, StringComparison.Ordinal))
            {
                // Another person's mailbox is sent from by its principal and nobody else.
                error = Problem(context, StatusCodes.Status403Forbidden, "from_not_mailbox",
                    "Cannot send as another person's mailbox.");
                // A refusal here stops the other send check from running.
                return true;
            }
            // On a shared or bot mailbox, or any kind other than personal, the grant itself must
            // allow sending. A member whose access fails CanSendShared gets 403 send_not_permitted.
            if (!string.Equals(kind, "personal", StringComparison.OrdinalIgnoreCase)
                && !MailboxAcl.CanSendShared(access))
            {
                // Raised when the caller's grant on a non-personal mailbox does not pass
                // CanSendShared.
                error = Problem(context, StatusCodes.Status403Forbidden, "send_not_permitted",
                    "Reader cannot send as this mailbox.");
                return true;
            }
        }

        // On success, from is the mailbox's canonical address, which callers use as the sending or
        // organizing address.
        var profileFrom = ReadMailbox(store, mailboxId);
        from = profileFrom.Address;
        return false;
    }

    /// <summary>
    /// Resolves the caller's personal mailbox and its address. Returns <c>true</c> when the caller
    /// has none, with <paramref name="error"/> set.
    /// </summary>
    private static bool RequireMailbox(MailboxStore store, HttpContext context, out string? mailboxId, out string? from, out IResult? error)
    {
        // The personal mailbox is looked up from the caller's principal; with no principal or no
        // mapping it is null.
        mailboxId = PersonalMailboxId(store, context);
        from = null;
        error = null;
        if (mailboxId is null)
        {
            // The same code and message as the read-only personal routes, so clients see one error
            // for a missing personal mailbox.
            error = Problem(context, StatusCodes.Status403Forbidden, "mailbox_not_provisioned",
                "No personal mailbox for this principal.");
            return true;
        }
        // ReadMailbox loads the whole profile only to obtain the address used as from.
        from = ReadMailbox(store, mailboxId).Address;
        return false;
    }

    /// <summary>CRUD for a mailbox's folders; the caller has already resolved which mailbox.</summary>
    private static IResult CreateFolder(MailboxStore store, HttpContext context, string mailboxId, FolderCreateRequest body)
    {
        // Folder creation failures become 400 folder_failed, while the same store exception on
        // patch or delete becomes 409.
        try
        {
            // The new folder is read back so the 201 response shows stored values such as counts
            // and the well-known name.
            var id = MailboxFolders.Create(store.Database, mailboxId, body.Name, body.ParentId, DateTimeOffset.UtcNow);
            return Results.Json(ReadFolder(store, mailboxId, id), MailJsonContext.Default.FolderDto, statusCode: StatusCodes.Status201Created);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status400BadRequest, "folder_failed", ex.Message);
        }
    }

    private static IResult PatchFolder(MailboxStore store, HttpContext context, string mailboxId, string id, FolderPatchRequest body)
    {
        try
        {
            // The name and parent id from the body are passed through unchanged, nulls included.
            MailboxFolders.Patch(store.Database, mailboxId, id, body.Name, body.ParentId, DateTimeOffset.UtcNow);
            return Results.Json(ReadFolder(store, mailboxId, id), MailJsonContext.Default.FolderDto);
        }
        catch (KeyNotFoundException)
        {
            // An unknown folder id gives 404 not_found.
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Folder not found.");
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status409Conflict, "folder_failed", ex.Message);
        }
    }

    private static IResult DeleteFolder(MailboxStore store, HttpContext context, string mailboxId, string id)
    {
        try
        {
            // Folder deletion is stamped with the current UTC time.
            MailboxFolders.Delete(store.Database, mailboxId, id, DateTimeOffset.UtcNow);
            return Results.NoContent();
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Folder not found.");
        }
        catch (InvalidOperationException ex)
        {
            // Store refusals become 409 folder_failed.
            return Problem(context, StatusCodes.Status409Conflict, "folder_failed", ex.Message);
        }
    }

    private static FolderDto ReadFolder(MailboxStore store, string mailboxId, string id)
    {
        // Both the mailbox id and the folder id are bound, so a folder id from another mailbox
        // matches no row.
        var rows = MailSql.Query(store.Database,
            "SELECT id, name, well_known, parent_id, unread_count, total_count\nFROM folders WHERE mailbox_id = @m AND id = @id",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(id))));
        // Rows[0] expects the folder to exist. Both callers reach this only after the store call
        // for that id has succeeded.
        var row = rows.Rows[0];
        return new FolderDto
        {
            Id = row[0].AsString,
            Name = row[1].AsString,
            WellKnown = row[2].AsString,
            ParentId = row[3].AsString,
            UnreadCount = (int)row[4].AsInt64,
            TotalCount = (int)row[5].AsInt64,
        };
    }

    /// <summary>The attachments of one of a mailbox's messages, on either surface.</summary>
    private static void MapAttachments(WebApplication app, MailboxStore store, string prefix, bool personal)
    {
        // mailboxId is declared nullable so that the same lambdas serve both prefixes. On the
        // personal prefix it is null, and on the shared prefix it comes from the route.
        app.MapGet(prefix + "/attachments", (HttpContext context, string? mailboxId, string id) =>
        {
            // All three read routes pass write: false; only adding and removing attachments ask
            // for write access.
            if (ResolveWriteMailbox(store, context, personal, mailboxId, write: false, out var mid, out var error))
            {
                return error!;
            }
            try
            {
                // An unknown message comes back from the store as KeyNotFoundException and becomes
                // 404.
                var items = MailboxAttachments.List(store.Database, mid!, id).Select(ToAttachmentDto).ToList();
                return Results.Json(new AttachmentListResponse { Items = items }, MailJsonContext.Default.AttachmentListResponse);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
        });

        app.MapGet(prefix + "/attachments/{aid}", (HttpContext context, string? mailboxId, string id, string aid) =>
        {
            if (ResolveWriteMailbox(store, context, personal, mailboxId, write: false, out var mid, out var error))
            {
                return error!;
            }
            try
            {
                // Two cases are told apart: a null result means the message exists but the
                // attachment does not, while KeyNotFoundException means the message itself is
                // unknown. Both give 404, with different messages.
                var attachment = MailboxAttachments.Get(store.Database, mid!, id, aid);
                return attachment is null
                    ? Problem(context, StatusCodes.Status404NotFound, "not_found", "Attachment not found.")
                    : Results.Json(ToAttachmentDto(attachment), MailJsonContext.Default.AttachmentDto);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
        });

        app.MapGet(prefix + "/attachments/{aid}/content", (HttpContext context, string? mailboxId, string id, string aid) =>
        {
            if (ResolveWriteMailbox(store, context, personal, mailboxId, write: false, out var mid, out var error))
            {
                return error!;
            }
            try
            {
                // The content is returned as a file download named after the attachment, with its
                // stored content type. Range requests are turned off.
                var (attachment, data) = MailboxAttachments.ReadContent(store.Database, mid!, id, aid);
                return Results.File(data, attachment.ContentType, attachment.Name, enableRangeProcessing: false);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Attachment not found.");
            }
        });

        app.MapPost(prefix + "/attachments", (HttpContext context, string? mailboxId, string id, AddAttachmentRequest body) =>
        {
            if (ResolveWriteMailbox(store, context, personal, mailboxId, write: true, out var mid, out var error))
            {
                return error!;
            }
            try
            {
                // The base64 content is decoded before any store call, so invalid input gives 400
                // invalid_attachment without touching the message.
                var bytes = Convert.FromBase64String(body.ContentBase64);
                // The blob directory is passed along with the database, as the content is kept as
                // a file.
                var attachment = MailboxAttachments.Add(store.Database, mid!, id, store.BlobsDirectory,
                    body.Name, body.ContentType, bytes, DateTimeOffset.UtcNow, body.ContentId, body.IsInline, true);
                return Results.Json(ToAttachmentDto(attachment), MailJsonContext.Default.AttachmentDto,
                    statusCode: StatusCodes.Status201Created);
            }
            catch (FormatException)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "invalid_attachment", "contentBase64 is not valid.");
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
            }
            catch (InvalidOperationException ex)
            {
                // The same rule as personal sendMail: a message containing "quota" or "25 MiB"
                // gives 413, and anything else gives 400.
                var status = ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                             ex.Message.Contains("25 MiB", StringComparison.OrdinalIgnoreCase)
                    ? StatusCodes.Status413PayloadTooLarge
                    : StatusCodes.Status400BadRequest;
                return Problem(context, status, "attachment_failed", ex.Message);
            }
        });

        app.MapDelete(prefix + "/attachments/{aid}", (HttpContext context, string? mailboxId, string id, string aid) =>
        {
            if (ResolveWriteMailbox(store, context, personal, mailboxId, write: true, out var mid, out var error))
            {
                return error!;
            }
            try
            {
                // Removal is given the blob directory so the stored file can be dealt with along
                // with the row.
                MailboxAttachments.Remove(store.Database, mid!, id, aid, store.BlobsDirectory, DateTimeOffset.UtcNow);
                return Results.NoContent();
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Attachment not found.");
            }
            catch (InvalidOperationException ex)
            {
                return Problem(context, StatusCodes.Status400BadRequest, "attachment_failed", ex.Message);
            }
        });
    }

    /// <summary>Resolves the mailbox an attachment route addresses, for reading or for changing.</summary>
    private static bool ResolveWriteMailbox(MailboxStore store, HttpContext context, bool personal, string? mailboxId, bool write, out string? mid, out IResult? error)
    {
        // Both out parameters start cleared, as in OpenMailbox.
        mid = null;
        error = null;
        if (personal)
        {
            // On the personal prefix the write flag and route mailboxId are not used; the caller's
            // own mailbox is returned, and owning it is enough.
            return RequireMailbox(store, context, out mid, out _, out error);
        }
        // On the shared prefix the route supplies mailboxId, which is what the null-forgiving
        // operator relies on; send is never requested here.
        if (OpenMailbox(store, context, mailboxId!, write, send: false, out _, out error))
        {
            return true;
        }
        // mid is set only once OpenMailbox has accepted the caller.
        mid = mailboxId;
        return false;
    }

    private static IResult RawMessage(MailboxStore store, HttpContext context, string mailboxId, string id)
    {
        // The message lookup is scoped by mailbox, so an id from another mailbox gives 404 before
        // any bytes are read.
        if (MailboxMail.Get(store.Database, mailboxId, id) is null)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        }
        // A message with no stored blob is rebuilt from what the store holds.
        var bytes = MailboxMail.ReadRawBlob(store.Database, mailboxId, id)
                    ?? Elvitia.Mail.Smtp.MimeFactory.ToBytes(store.Database, id);
        // The download is named after the message id with an .eml extension and typed
        // message/rfc822, the standard MIME type for a complete message.
        return Results.File(bytes, "message/rfc822", id + ".eml", enableRangeProcessing: false);
    }

    private static IResult ReplyMessage(MailboxStore store, HttpContext context, string mailboxId, string id, string from)
    {
        try
        {
            // CreateReply builds a new draft in the same mailbox from the original, which is then
            // read back for the 201 response.
            var replyId = MailboxMail.CreateReply(store.Database, mailboxId, id, from, DateTimeOffset.UtcNow);
            var reply = MailboxMail.Get(store.Database, mailboxId, replyId);
            return Results.Json(ToDto(store, reply!), MailJsonContext.Default.MessageDto, statusCode: StatusCodes.Status201Created);
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        }
    }

    private static IResult SearchMessages(MailboxStore store, HttpContext context, string mailboxId, string? q, string? folder)
    {
        try
        {
            // A null query is searched as an empty string, and store refusals become 400
            // search_failed.
            var items = MailboxSearch.Search(store.Database, mailboxId, q ?? "", folder)
                .Select(m => ToDto(store, m)).ToList();
            return Results.Json(new MessageListResponse { Items = items }, MailJsonContext.Default.MessageListResponse);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status400BadRequest, "search_failed", ex.Message);
        }
    }

    /// <summary>The metadata of an attachment, without its content.</summary>
    private static AttachmentDto ToAttachmentDto(StoredAttachment a) => new()
    {
        Id = a.Id,
        Name = a.Name,
        ContentType = a.ContentType,
        Size = a.SizeBytes,
        ContentId = a.ContentId,
        IsInline = a.IsInline != 0,
    };

    /// <summary>The events in a window. The default window runs from a month back to two
    /// months ahead.</summary>
    private static EventListResponse ListEvents(MailboxStore store, string mailboxId, DateTimeOffset? start, DateTimeOffset? end)
    {
        // Each missing bound is filled in separately from the current UTC time. With neither bound
        // given, the window runs from one month ago to two months ahead, three months in all.
        var from = start ?? DateTimeOffset.UtcNow.AddMonths(-1);
        var to = end ?? DateTimeOffset.UtcNow.AddMonths(2);
        // Each event is expanded with an attendee query in ToEventDto.
        var items = MailboxCalendar.ListWindow(store.Database, mailboxId, from, to).Select(e => ToEventDto(store, e)).ToList();
        return new EventListResponse { Items = items };
    }

    private static IResult GetEvent(MailboxStore store, HttpContext context, string mailboxId, string id)
    {
        // The lookup is scoped by mailbox, so an event id from another mailbox gives 404.
        var ev = MailboxCalendar.Get(store.Database, mailboxId, id);
        return ev is not null
            ? Results.Json(ToEventDto(store, ev), MailJsonContext.Default.CalendarEventDto)
            : Problem(context, StatusCodes.Status404NotFound, "not_found", "Event not found.");
    }

    private static IResult CreateEvent(MailboxStore store, HttpContext context, string mailboxId, string from, CreateEventRequest body, string? sender)
    {
        // Both timestamps must parse, or the request gets 400 invalid_event. TryParse uses the
        // current culture's rules.
        if (!DateTimeOffset.TryParse(body.Start, out var start) || !DateTimeOffset.TryParse(body.End, out var end))
        {
            return Problem(context, StatusCodes.Status400BadRequest, "invalid_event", "start and end must be timestamps.");
        }
        // A null attendee list is treated as empty. Each attendee starts with participation status
        // "needs-action" and role "req-participant", the iCalendar PARTSTAT and ROLE values in
        // lower case.
        var attendees = (body.Attendees ?? []).Select(a =>
            new CalendarAttendeeDraft(a.Address, a.Name, "needs-action", "req-participant")).ToList();
        // The mailbox address becomes the organizer; the sendInvite flag and optional sender are
        // passed through to the calendar store.
        var ev = MailboxCalendar.Create(store.Database, mailboxId, from, body.Summary, start, end, body.AllDay,
            attendees, body.SendInvite, DateTimeOffset.UtcNow, sender);
        return Results.Json(ToEventDto(store, ev), MailJsonContext.Default.CalendarEventDto, statusCode: StatusCodes.Status201Created);
    }

    private static IResult PatchEvent(MailboxStore store, HttpContext context, string mailboxId, string id, string from, PatchEventRequest body, string? sender)
    {
        try
        {
            // An absent bound is passed as null, and an unparsable one throws FormatException,
            // which the catch turns into 400 invalid_event.
            DateTimeOffset? start = body.Start is null ? null : DateTimeOffset.Parse(body.Start);
            DateTimeOffset? end = body.End is null ? null : DateTimeOffset.Parse(body.End);
            // Update receives the organizer address, the optional fields from the body, the
            // sendUpdate flag and the sender.
            var ev = MailboxCalendar.Update(store.Database, mailboxId, id, from, body.Summary, start, end, body.AllDay,
                body.SendUpdate, DateTimeOffset.UtcNow, sender);
            return Results.Json(ToEventDto(store, ev), MailJsonContext.Default.CalendarEventDto);
        }
        catch (FormatException)
        {
            return Problem(context, StatusCodes.Status400BadRequest, "invalid_event", "start and end must be timestamps.");
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Event not found.");
        }
    }

    private static IResult CancelEvent(MailboxStore store, HttpContext context, string mailboxId, string id, string from, string? sender)
    {
        try
        {
            // Cancellation receives the organizer address and optional sender; an unknown event
            // gives 404.
            MailboxCalendar.Cancel(store.Database, mailboxId, id, from, DateTimeOffset.UtcNow, sender);
            return Results.NoContent();
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Event not found.");
        }
    }

    /// <summary>An event with its attendees, as the API shows it.</summary>
    private static CalendarEventDto ToEventDto(MailboxStore store, StoredCalendarEvent e) => new()
    {
        Id = e.Id,
        Uid = e.Uid,
        Summary = e.Summary,
        Start = e.StartUtc,
        End = e.EndUtc,
        AllDay = e.AllDay != 0,
        Status = e.Status,
        MyResponse = e.MyPartstat,
        Organizer = e.OrganizerAddress,
        Sequence = e.Sequence,
        Attendees = MailboxCalendar.Attendees(store.Database, e.Id)
            .Select(a => new CalendarAttendeeDto { Address = a.Address, Name = a.DisplayName, Status = a.Partstat, Role = a.Role })
            .ToList(),
    };

    /// <summary>Maps the three RSVP verbs on either surface; each returns 202.</summary>
    private static void MapRsvp(WebApplication app, MailboxStore store, string prefix, bool personal)
    {
        // Each verb maps to a participation status: accept to "accepted", decline to "declined",
        // tentativelyAccept to "tentative".
        MapOneRsvp(app, store, prefix + "/accept", personal, "accepted");
        MapOneRsvp(app, store, prefix + "/decline", personal, "declined");
        MapOneRsvp(app, store, prefix + "/tentativelyAccept", personal, "tentative");
    }

    private static void MapOneRsvp(WebApplication app, MailboxStore store, string path, bool personal, string partstat)
    {
        // As with attachments, mailboxId is nullable so one lambda can serve both prefixes.
        app.MapPost(path, (HttpContext context, string? mailboxId, string id) =>
        {
            string? from;
            if (personal)
            {
                // On the personal prefix, RequireMailbox overwrites mailboxId with the caller's
                // own mailbox id.
                if (RequireMailbox(store, context, out mailboxId!, out from, out var error))
                {
                    return error!;
                }
            }
            else if (OpenMailbox(store, context, mailboxId!, write: true, send: true, out from, out var error))
            {
                // On the shared prefix an RSVP opens the mailbox with send set, so the same send
                // rules as sendMail decide who may answer.
                return error!;
            }
            try
            {
                // The sender address is null on the personal prefix and the actor's own address on
                // the shared one. The updated event is returned with 202.
                var ev = MailboxCalendar.Rsvp(store.Database, mailboxId!, id, from!, partstat, DateTimeOffset.UtcNow,
                    senderAddress: personal ? null : ActorPersonalAddress(store, context));
                return Results.Json(ToEventDto(store, ev), MailJsonContext.Default.CalendarEventDto,
                    statusCode: StatusCodes.Status202Accepted);
            }
            catch (KeyNotFoundException)
            {
                return Problem(context, StatusCodes.Status404NotFound, "not_found", "Event not found.");
            }
            catch (InvalidOperationException ex)
            {
                // Store refusals of the RSVP become 400 rsvp_failed.
                return Problem(context, StatusCodes.Status400BadRequest, "rsvp_failed", ex.Message);
            }
        });
    }

    private static IResult PatchMessage(MailboxStore store, HttpContext context, string mailboxId, string id, PatchMessageRequest body)
    {
        try
        {
            OutboundMessage? replacement = null;
            // A replacement message is built only when a content field is present. A patch that
            // only changes IsRead or IsFlagged passes null and leaves the content alone.
            if (body.Subject is not null || body.Body is not null || body.ToRecipients is not null || body.CcRecipients is not null || body.BccRecipients is not null)
            {
                // An unknown message is turned into KeyNotFoundException here, so it reaches the
                // same 404 as the store's own lookups.
                var current = MailboxMail.Get(store.Database, mailboxId, id)
                    ?? throw new KeyNotFoundException(id);
                var existing = MailboxMail.GetBody(store.Database, mailboxId, id);
                string? text = existing.Text;
                string? html = existing.Html;
                // A new body replaces both parts. For example, an HTML body clears the stored text
                // part, and a text body clears the stored HTML part.
                if (body.Body is not null)
                {
                    var isHtml = string.Equals(body.Body.ContentType, "html", StringComparison.OrdinalIgnoreCase);
                    text = isHtml ? null : body.Body.Content;
                    html = isHtml ? body.Body.Content : null;
                }
                // Any recipient list not given in the body is reloaded from the store, and the
                // existing Internet message id is kept.
                replacement = new OutboundMessage(
                    body.Subject ?? current.Subject,
                    text,
                    html,
                    body.ToRecipients is null ? MailboxMail.Recipients(store.Database, id, "to") : MapRecipients(body.ToRecipients),
                    body.CcRecipients is null ? MailboxMail.Recipients(store.Database, id, "cc") : MapRecipients(body.CcRecipients),
                    body.BccRecipients is null ? MailboxMail.Recipients(store.Database, id, "bcc") : MapRecipients(body.BccRecipients),
                    current.InternetMessageId,
                    null);
            }

            // Flags and the optional replacement are applied in one store call, which returns the
            // updated message.
            var updated = MailboxMail.Patch(store.Database, mailboxId, id, body.IsRead, body.IsFlagged, replacement, DateTimeOffset.UtcNow);
            return Results.Json(ToDto(store, updated), MailJsonContext.Default.MessageDto);
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status400BadRequest, "patch_failed", ex.Message);
        }
    }

    private static IResult MoveMessage(MailboxStore store, HttpContext context, string mailboxId, string id, MoveMessageRequest body)
    {
        try
        {
            // An unknown destination folder or other refusal from the store becomes 400
            // move_failed.
            var moved = MailboxMail.Move(store.Database, mailboxId, id, body.DestinationFolderId, DateTimeOffset.UtcNow);
            return Results.Json(ToDto(store, moved), MailJsonContext.Default.MessageDto);
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status400BadRequest, "move_failed", ex.Message);
        }
    }

    private static IResult DeleteMessage(MailboxStore store, HttpContext context, string mailboxId, string id)
    {
        try
        {
            // Delete reports whether the message was removed outright. That gives 204; the other
            // outcome gives 200 with an empty body, so clients can tell them apart.
            var hardDeleted = MailboxMail.Delete(store.Database, mailboxId, id, DateTimeOffset.UtcNow, store.BlobsDirectory);
            return hardDeleted ? Results.NoContent() : Results.Ok();
        }
        catch (KeyNotFoundException)
        {
            return Problem(context, StatusCodes.Status404NotFound, "not_found", "Message not found.");
        }
    }

    private static OutboundMessage ToOutbound(ComposeMessageDto body)
    {
        // A missing body, or one whose content type is not "html", is treated as text. With no
        // body, both text and HTML are null.
        var isHtml = string.Equals(body.Body?.ContentType, "html", StringComparison.OrdinalIgnoreCase);
        return new OutboundMessage(
            body.Subject,
            isHtml ? null : body.Body?.Content,
            isHtml ? body.Body?.Content : null,
            MapRecipients(body.ToRecipients),
            MapRecipients(body.CcRecipients),
            MapRecipients(body.BccRecipients),
            null!,
            null);
    }

    private static IReadOnlyList<MailAddress> MapRecipients(IReadOnlyList<RecipientDto>? list)
    {
        // A null list becomes an empty one; each recipient keeps its address and name as sent.
        return (list ?? Array.Empty<RecipientDto>()).Select(r => new MailAddress(r.Address, r.Name)).ToList();
    }

    /// <summary>The message shape over REST.</summary>
    private static MessageDto ToDto(MailboxStore store, StoredMessage message)
    {
        // The stored flags integer is read as a MessageFlags value to derive the read and draft
        // states.
        var flags = (MessageFlags)message.Flags;
        // The DTO carries To and Cc recipients but no Bcc list. Importance codes map 0 to "low"
        // and 2 to "high", and any other value to "normal".
        var dto = new MessageDto
        {
            Id = message.Id,
            FolderId = message.FolderId,
            ThreadId = message.ThreadId,
            InternetMessageId = message.InternetMessageId,
            Subject = message.Subject,
            From = new RecipientDto { Address = message.FromAddress, Name = message.FromName },
            ToRecipients = MailboxMail.Recipients(store.Database, message.Id, "to")
                .Select(a => new RecipientDto { Address = a.Address, Name = a.Name }).ToList(),
            CcRecipients = MailboxMail.Recipients(store.Database, message.Id, "cc")
                .Select(a => new RecipientDto { Address = a.Address, Name = a.Name }).ToList(),
            ReceivedDateTime = message.ReceivedUtc,
            SentDateTime = message.DateUtc,
            IsRead = flags.HasFlag(MessageFlags.Seen),
            IsDraft = flags.HasFlag(MessageFlags.Draft),
            HasAttachments = message.HasAttachments != 0,
            Importance = message.Importance switch
            {
                0 => "low",
                2 => "high",
                _ => "normal",
            },
            BodyPreview = message.Snippet,
            Size = message.SizeBytes,
            ChangeSeq = message.ChangeSeq,
        };
        // The DTO is returned as built.
        return dto;
    }

    /// <summary>
    /// The personal mailbox id for the caller's principal, or <c>null</c> if this principal has no
    /// personal mailbox yet (e.g. a global bearer bypass or an admin identity).
    /// </summary>
    internal static string? PersonalMailboxId(MailboxStore store, HttpContext context)
    {
        // The principal comes from the "mail.principal" request item; anything that is not a
        // non-empty string means there is no personal mailbox.
        var principal = context.Items["mail.principal"] as string;
        if (string.IsNullOrEmpty(principal))
        {
            return null;
        }

        // A "mailbox:" principal, matched case-insensitively, names its mailbox by address instead
        // of through the principal map.
        if (principal.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase))
        {
            var address = principal["mailbox:".Length..];
            var at = address.IndexOf('@');
            // at is -1 when there is no '@' and 0 when the address starts with it. Either way
            // there is no local part, so no mailbox is found.
            if (at <= 0)
            {
                return null;
            }

            // The address is split at its first '@'. For example, "x@y@z" gives local part "x" and
            // domain "y@z".
            var local = address[..at];
            var domain = address[(at + 1)..];
            var rows = MailSql.Query(store.Database,
                "SELECT id FROM mailboxes WHERE local_part = @l AND domain = @d",
                MailSql.P(("@l", MailSql.Str(local)), ("@d", MailSql.Str(domain))));
            return rows.Rows.Count > 0 ? rows.Rows[0][0].AsString : null;
        }

        // Any other principal is looked up in the mailbox_principal map.
        var map = MailSql.Query(store.Database,
            "SELECT mailbox_id FROM mailbox_principal WHERE principal = @p",
            MailSql.P(("@p", MailSql.Str(principal))));
        // If several rows match, the first one returned is used.
        return map.Rows.Count > 0 ? map.Rows[0][0].AsString : null;
    }

    /// <summary>Every identity the caller is known by: the principal itself, its bare address,
    /// and the principal of its personal mailbox.</summary>
    private static IReadOnlyList<string> CallerIdentities(MailboxStore store, HttpContext context)
    {
        // A caller with no principal has an empty identity list, so MaxAccess finds no grant and
        // returns None.
        var list = new List<string>();
        var principal = context.Items["mail.principal"] as string;
        if (string.IsNullOrEmpty(principal))
        {
            return list;
        }
        // The raw principal comes first, so grants stored under it are found.
        list.Add(principal);
        if (principal.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase))
        {
            // The bare address is added so grants stored under the address alone also count.
            list.Add(principal["mailbox:".Length..]);
        }
        var own = PersonalMailboxId(store, context);
        if (own is not null)
        {
            // The principal recorded on the caller's own mailbox can differ from the request
            // principal, such as the principal behind a "mailbox:" token.
            list.Add(ReadMailbox(store, own).Principal);
        }
        // Duplicates are removed with ordinal comparison, so identities that differ only in case
        // are both kept.
        return [.. list.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>The highest access the caller holds to a mailbox, across every identity they
    /// are known by.</summary>
    private static MailboxAccess MaxAccess(MailboxStore store, HttpContext context, string mailboxId)
    {
        // Starts at None, so a caller with no identities or no grants ends with None.
        var best = MailboxAccess.None;
        foreach (var identity in CallerIdentities(store, context))
        {
            var access = MailboxAcl.AccessOf(store.Database, mailboxId, identity);
            // This keeps the strongest grant across identities. For example, a Reader grant under
            // one identity and a higher grant under another give the higher one.
            if (access > best)
            {
                best = access;
            }
        }
        return best;
    }

    /// <summary>The caller's own personal address, used as the sender when they act on a
    /// mailbox they hold a grant to.</summary>
    private static string? ActorPersonalAddress(MailboxStore store, HttpContext context)
    {
        // The address is null when the actor has no personal mailbox, and it is passed on as such.
        var own = PersonalMailboxId(store, context);
        return own is null ? null : ReadMailbox(store, own).Address;
    }

    /// <summary>Parses members from a request body, dropping anything unreadable.</summary>
    private static List<(string Principal, MailboxAccess Access)> ParseMembers(IReadOnlyList<MemberDto> members)
    {
        var list = new List<(string, MailboxAccess)>();
        // A null member list is treated as empty.
        foreach (var m in members ?? Array.Empty<MemberDto>())
        {
            // Parse yields None for an access text it cannot read, and such entries are dropped
            // together with blank principals.
            var access = MailboxAcl.Parse(m.Access);
            if (access != MailboxAccess.None && !string.IsNullOrWhiteSpace(m.Principal))
            {
                // Principals are trimmed. Duplicate principals are kept and left for the store to
                // handle.
                list.Add((m.Principal.Trim(), access));
            }
        }
        return list;
    }

    /// <summary>A mailbox with its member list.</summary>
    private static MailboxDetail ReadDetail(MailboxStore store, string id)
    {
        // Each member's access is formatted back to its text form for the response.
        var members = MailboxAcl.Members(store.Database, id)
            .Select(m => new MemberDto { Principal = m.Principal, Access = MailboxAcl.Format(m.Access) })
            .ToList();
        return new MailboxDetail { Mailbox = ReadMailbox(store, id), Members = members };
    }

    /// <summary>The address, kind, and principal of a mailbox.</summary>
    internal static MailboxProfile ReadMailbox(MailboxStore store, string id)
    {
        // Rows[0] below expects the mailbox to exist. Callers check first with KindOf or get the
        // id from PersonalMailboxId or the store.
        var rows = MailSql.Query(store.Database,
            "SELECT id, local_part, domain, display_name, kind, principal, disabled FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(id))));
        var row = rows.Rows[0];
        var local = row[1].AsString;
        var domain = row[2].AsString;
        // The address is built from local part and domain by CanonicalAddress. A null-like display
        // name becomes null, and any non-zero disabled value counts as disabled.
        return new MailboxProfile
        {
            Id = row[0].AsString,
            Address = CentralMailSql.CanonicalAddress(local, domain),
            DisplayName = row[3].IsNullLike ? null : row[3].AsString,
            Kind = row[4].AsString,
            Principal = row[5].AsString,
            Disabled = row[6].AsInt64 != 0,
            Aliases = MailboxAliases.List(store.Database, id),
        };
    }

    /// <summary>The pre-send allowlist of a bot mailbox, or `409` on anything else.</summary>
    private static IResult AllowlistJson(MailboxStore store, HttpContext context, string mailboxId)
    {
        // The allowlist is reported only for bot mailboxes; any other kind gets 409
        // allowlist_not_applicable.
        if (!MailboxAllowlist.IsBotMailbox(store.Database, mailboxId))
        {
            return Problem(context, StatusCodes.Status409Conflict, "allowlist_not_applicable",
                "Send allowlist is only for bot mailboxes.");
        }
        return Results.Json(new AllowlistResponse
        {
            Mode = MailboxAllowlist.ModeOf(store.Database, mailboxId),
            Addresses = MailboxAllowlist.List(store.Database, mailboxId),
        }, MailJsonContext.Default.AllowlistResponse);
    }

    private static IResult PutAllowlist(MailboxStore store, HttpContext context, string mailboxId, AllowlistPutRequest body)
    {
        try
        {
            // After a successful replace, the stored state is read back so the response shows the
            // mode and addresses as saved.
            MailboxAllowlist.Replace(store.Database, mailboxId, body.Addresses, DateTimeOffset.UtcNow);
            return AllowlistJson(store, context, mailboxId);
        }
        catch (InvalidOperationException ex)
        {
            // A store refusal, such as replacing the list on a mailbox that is not a bot, becomes
            // the same 409 code as the read.
            return Problem(context, StatusCodes.Status409Conflict, "allowlist_not_applicable", ex.Message);
        }
    }

    /// <summary>
    /// Aliases are read fresh from the store on each call.
    /// </summary>
    private static IResult AliasesJson(MailboxStore store, string mailboxId) => Results.Json(
        new AliasesResponse { Addresses = MailboxAliases.List(store.Database, mailboxId) },
        MailJsonContext.Default.AliasesResponse);

    private static IResult PutAliases(MailboxStore store, HttpContext context, string mailboxId, AliasesPutRequest body)
    {
        try
        {
            // The alias list is replaced as a whole; a conflict reported by the store becomes 409
            // alias_conflict.
            MailboxAliases.Replace(store.Database, mailboxId, body.Addresses);
            return AliasesJson(store, mailboxId);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(context, StatusCodes.Status409Conflict, "alias_conflict", ex.Message);
        }
    }

    /// <summary>
    /// Copies the request row's fields one to one into the response shape.
    /// </summary>
    private static MailboxRequestDto ToRequestDto(MailboxRequestRow row) => new()
    {
        Id = row.Id,
        Principal = row.Principal,
        LocalPart = row.LocalPart,
        Domain = row.Domain,
        DisplayName = row.DisplayName,
        Status = row.Status,
        CreatedUtc = row.CreatedUtc,
    };

    /// <summary>
    /// Copies the domain row's fields one to one into the response shape.
    /// </summary>
    private static MailDomainDto ToDomainDto(MailDomainRow row) => new()
    {
        Domain = row.Domain,
        AccountId = row.AccountId,
        CreatedUtc = row.CreatedUtc,
    };

    /// <summary>The account a signed-in request speaks for, if the environment records one.</summary>
    private static string? CallerAccount(HttpContext context) => context.Items["mail.account"] as string;

    /// <summary>A request names its domain, or — if its account has exactly one — uses that one.</summary>
    private static string ResolveRequestDomain(ElvitiaDatabase db, HttpContext context, ServeOptions options, string? requested)
    {
        // A named domain goes through ResolveDomain, which may reject it with ArgumentException.
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return options.ResolveDomain(requested);
        }
        var mine = MailDomains.List(db, CallerAccount(context));
        // For example, an account with exactly one domain gets that domain, while an account with
        // none or with two or more gets options.MailDomain. The single-domain result is not passed
        // through ResolveDomain.
        return mine.Count == 1 ? mine[0].Domain : options.MailDomain;
    }

    /// <summary>The caller's principal without its `mailbox:` prefix, or <c>null</c> for no
    /// principal or the administrator role.</summary>
    internal static string? TokenPrincipal(HttpContext context)
    {
        // Both a missing principal and the admin role yield null, which routes such as mailbox
        // requests treat as having no principal.
        var principal = context.Items["mail.principal"] as string;
        if (string.IsNullOrEmpty(principal) || string.Equals(principal, "role:admin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The prefix is matched case-insensitively and removed, so a "mailbox:" principal becomes
        // its bare address; other principals are returned unchanged.
        return principal.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase) ? principal["mailbox:".Length..] : principal;
    }

    /// <summary>Whether the caller is authenticated as an administrator.</summary>
    private static bool IsAdmin(HttpContext context)
    {
        // The admin flag counts only when it is a boxed true; any other value or type is ignored.
        if (context.Items.TryGetValue("mail.admin", out var flag) && flag is bool admin && admin)
        {
            return true;
        }
        // Without the flag, a "role:admin" principal in any case also counts as administrator.
        var principal = context.Items["mail.principal"] as string;
        return string.Equals(principal, "role:admin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every error body carries a machine-readable code, a human message and the request's trace
    /// identifier, so a client report can be matched to server logs.
    /// </summary>
    internal static IResult Problem(HttpContext context, int status, string code, string message) =>
        Results.Json(new ProblemPayload { Code = code, Message = message, TraceId = context.TraceIdentifier },
            MailJsonContext.Default.ProblemPayload, statusCode: status);
}
