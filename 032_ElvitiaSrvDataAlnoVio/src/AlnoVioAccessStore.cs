/*
 * Implements the admin access-control store on top of the AlnoVio tables users, roles,
 * role_assignments and api_tokens. Every statement runs synchronously through AlnoVioSql against
 * the shared store's Db, and each result is wrapped in an already completed task. Upserts read the
 * current row first to choose between INSERT and UPDATE. Timestamps are written as invariant
 * round-trip ("O") strings, and the Read* helpers parse them back while mapping columns by their
 * position in each SELECT list. API tokens get their permissions through a role assignment that
 * CreateTokenAsync adds and RevokeTokenAsync removes. ResolvePrincipalAsync folds a principal's
 * assignments and roles into cluster-wide and per-site permission sets.
 */
using System.Globalization;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// Access-control store backed by AlnoVio tables.
/// </summary>
internal sealed class AlnoVioAccessStore : IAccessStore
{
    /// <summary>
    /// Shared store that supplies the database handle (Db) and the clock used for default
    /// timestamps; every method reaches both through this field.
    /// </summary>
    private readonly AlnoVioSrvStore store;

    public AlnoVioAccessStore(AlnoVioSrvStore store)
    {
        this.store = store;
    }

    public Task<IReadOnlyList<AdminUser>> ListUsersAsync(CancellationToken cancellationToken = default)
    {
        // The column order must match ReadUser, which reads by index 0 to 7. No ORDER BY is given,
        // so the list order is whatever the query yields.
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, fenvinor_user_id, fenvinor_account_id, email, display_name, is_active, created_utc, last_seen_utc FROM users");
        var list = new List<AdminUser>(rows.Rows.Count);

        foreach (var row in rows.Rows)
        {
            list.Add(ReadUser(row));
        }

        return Task.FromResult<IReadOnlyList<AdminUser>>(list);
    }

    public Task<AdminUser?> GetUserAsync(string id, CancellationToken cancellationToken = default)
    {
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, fenvinor_user_id, fenvinor_account_id, email, display_name, is_active, created_utc, last_seen_utc FROM users WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));

        // Only the first row is mapped; an empty result becomes null rather than an exception.
        return Task.FromResult<AdminUser?>(rows.Rows.Count == 0 ? null : ReadUser(rows.Rows[0]));
    }

    public Task<AdminUser?> FindUserByFenvinorIdAsync(string fenvinorUserId, CancellationToken cancellationToken = default)
    {
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, fenvinor_user_id, fenvinor_account_id, email, display_name, is_active, created_utc, last_seen_utc FROM users WHERE fenvinor_user_id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(fenvinorUserId))));

        // Looks up by the external user id with an exact parameter match; if several rows share
        // it, only the first returned row is used.
        return Task.FromResult<AdminUser?>(rows.Rows.Count == 0 ? null : ReadUser(rows.Rows[0]));
    }

    public Task<AdminUser?> FindUserByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, fenvinor_user_id, fenvinor_account_id, email, display_name, is_active, created_utc, last_seen_utc FROM users WHERE email = @email",
            AlnoVioSql.P(("@email", AlnoVioSql.Str(email))));

        // Email is matched by the database's equality on the stored string; the first matching row
        // wins and no match gives null.
        return Task.FromResult<AdminUser?>(rows.Rows.Count == 0 ? null : ReadUser(rows.Rows[0]));
    }

    public Task<AdminUser> UpsertUserAsync(AdminUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        // The existing row decides between INSERT and UPDATE. Blocking on GetResult works here
        // because GetUserAsync returns a task that is already complete.
        var existing = this.GetUserAsync(user.Id, cancellationToken).GetAwaiter().GetResult();
        // DateTimeOffset's default value means "not set" and is replaced with the clock's current
        // time. The UPDATE branch below does not write created_utc, so this value only matters for
        // a new row.
        string createdUtc = user.CreatedUtc == default
            ? this.store.Clock.GetUtcNow().ToString("O", CultureInfo.InvariantCulture)
            : user.CreatedUtc.ToString("O", CultureInfo.InvariantCulture);
        // A null LastSeenUtc stays null and is handed to AlnoVioSql.Str as such.
        string? seenUtc = user.LastSeenUtc?.ToString("O", CultureInfo.InvariantCulture);

        if (existing is null)
        {
            AlnoVioSql.Exec(this.store.Db,
                @"INSERT INTO users (id, fenvinor_user_id, fenvinor_account_id, email, display_name, is_active, created_utc, last_seen_utc)
VALUES (@id, @did, @aid, @email, @name, @active, @created, @seen)",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(user.Id)),
                    ("@did", AlnoVioSql.Str(user.FenvinorUserId)),
                    ("@aid", AlnoVioSql.Str(user.FenvinorAccountId)),
                    ("@email", AlnoVioSql.Str(user.Email)),
                    ("@name", AlnoVioSql.Str(user.DisplayName)),
                    ("@active", AlnoVioSql.Int(user.IsActive ? 1 : 0)),
                    ("@created", AlnoVioSql.Str(createdUtc)),
                    ("@seen", AlnoVioSql.Str(seenUtc))));
        }
        else
        {
            // Fields are compared ordinally, so "a@x" and "A@x" count as a change. LastSeenUtc and
            // CreatedUtc are not compared, so a call that differs only in LastSeenUtc takes the
            // no-op path and writes nothing.
            bool changed = !string.Equals(existing.FenvinorUserId, user.FenvinorUserId, StringComparison.Ordinal)
                || !string.Equals(existing.FenvinorAccountId, user.FenvinorAccountId, StringComparison.Ordinal)
                || !string.Equals(existing.Email, user.Email, StringComparison.Ordinal)
                || !string.Equals(existing.DisplayName, user.DisplayName, StringComparison.Ordinal)
                || existing.IsActive != user.IsActive;

            if (!changed)
            {
                // Idempotent no-op — leave the existing row untouched.
                return Task.FromResult(existing);
            }

            // Rewrites the profile fields and last_seen_utc from the caller's object; created_utc
            // keeps its stored value.
            AlnoVioSql.Exec(this.store.Db,
                @"UPDATE users SET fenvinor_user_id = @did, fenvinor_account_id = @aid, email = @email,
    display_name = @name, is_active = @active, last_seen_utc = @seen
WHERE id = @id",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(user.Id)),
                    ("@did", AlnoVioSql.Str(user.FenvinorUserId)),
                    ("@aid", AlnoVioSql.Str(user.FenvinorAccountId)),
                    ("@email", AlnoVioSql.Str(user.Email)),
                    ("@name", AlnoVioSql.Str(user.DisplayName)),
                    ("@active", AlnoVioSql.Int(user.IsActive ? 1 : 0)),
                    ("@seen", AlnoVioSql.Str(seenUtc))));
        }

        // The caller's object is returned as passed, so a creation time filled in from the clock
        // above appears only in the stored row.
        return Task.FromResult(user);
    }

    public Task<bool> DeleteUserAsync(string id, CancellationToken cancellationToken = default)
    {
        // The count is taken before the delete so the return value reports whether a row existed.
        // COUNT(*) always yields one row, so Rows[0][0] is present, and Int64 falls back to 0 if
        // it cannot be read.
        var exists = AlnoVioSql.Int64(AlnoVioSql.Query(this.store.Db, "SELECT COUNT(*) FROM users WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id)))).Rows[0][0], 0L);
        AlnoVioSql.Exec(this.store.Db, "DELETE FROM users WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));

        return Task.FromResult(exists > 0);
    }

    public Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default)
    {
        // Roles are sorted by name, unlike the unordered user and assignment lists.
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, name, description, permissions, is_builtin FROM roles ORDER BY name");
        var list = new List<Role>(rows.Rows.Count);

        foreach (var row in rows.Rows)
        {
            list.Add(ReadRole(row));
        }

        return Task.FromResult<IReadOnlyList<Role>>(list);
    }

    public Task<Role?> GetRoleAsync(string id, CancellationToken cancellationToken = default)
    {
        var rows = AlnoVioSql.Query(this.store.Db,
            "SELECT id, name, description, permissions, is_builtin FROM roles WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));

        return Task.FromResult<Role?>(rows.Rows.Count == 0 ? null : ReadRole(rows.Rows[0]));
    }

    public Task<Role> UpsertRoleAsync(Role role, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(role);

        var existing = this.GetRoleAsync(role.Id, cancellationToken).GetAwaiter().GetResult();
        // A built-in role makes the upsert throw, whereas DeleteRoleAsync just returns false for
        // the same case.
        if (existing is not null && existing.IsBuiltIn)
        {
            throw new InvalidOperationException($"Role '{role.Id}' is built in and cannot be modified.");
        }

        if (existing is null)
        {
            // New roles are always stored with is_builtin 0. A null Description is stored as an
            // empty string, so ReadRole later returns "" for it, not null.
            AlnoVioSql.Exec(this.store.Db,
                @"INSERT INTO roles (id, name, description, permissions, is_builtin)
VALUES (@id, @name, @description, @permissions, 0)",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(role.Id)),
                    ("@name", AlnoVioSql.Str(role.Name)),
                    ("@description", AlnoVioSql.Str(role.Description ?? string.Empty)),
                    ("@permissions", AlnoVioSql.Int((long)role.Permissions))));
        }
        else
        {
            AlnoVioSql.Exec(this.store.Db,
                @"UPDATE roles SET name = @name, description = @description, permissions = @permissions
WHERE id = @id",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(role.Id)),
                    ("@name", AlnoVioSql.Str(role.Name)),
                    ("@description", AlnoVioSql.Str(role.Description ?? string.Empty)),
                    ("@permissions", AlnoVioSql.Int((long)role.Permissions))));
        }

        // The returned copy has IsBuiltIn forced to false so it matches what was written, whatever
        // the caller set.
        return Task.FromResult(role with { IsBuiltIn = false });
    }

    public Task<bool> DeleteRoleAsync(string id, CancellationToken cancellationToken = default)
    {
        // A missing or built-in role yields false and nothing is deleted.
        var existing = this.GetRoleAsync(id, cancellationToken).GetAwaiter().GetResult();
        if (existing is null || existing.IsBuiltIn)
        {
            return Task.FromResult(false);
        }

        AlnoVioSql.Exec(this.store.Db, "DELETE FROM roles WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));

        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<RoleAssignment>> ListAssignmentsAsync(string? principalId = null, CancellationToken cancellationToken = default)
    {
        // With a null principalId every assignment is listed; otherwise only rows with that exact
        // principal_id, of any principal kind.
        var rows = principalId is null
            ? AlnoVioSql.Query(this.store.Db, "SELECT id, principal_id, principal_kind, role_id, site_id, created_utc, created_by FROM role_assignments")
            : AlnoVioSql.Query(this.store.Db,
                "SELECT id, principal_id, principal_kind, role_id, site_id, created_utc, created_by FROM role_assignments WHERE principal_id = @p",
                AlnoVioSql.P(("@p", AlnoVioSql.Str(principalId))));

        var list = new List<RoleAssignment>(rows.Rows.Count);

        foreach (var row in rows.Rows)
        {
            list.Add(ReadAssignment(row));
        }

        return Task.FromResult<IReadOnlyList<RoleAssignment>>(list);
    }

    public Task<RoleAssignment> GrantAsync(RoleAssignment assignment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assignment);

        // Fills a missing or empty Id with a new GUID in "n" format (32 hex digits, no dashes),
        // and a default CreatedUtc with the clock time. The returned copy carries both values.
        var a = assignment with
        {
            Id = string.IsNullOrEmpty(assignment.Id) ? Guid.NewGuid().ToString("n") : assignment.Id,
            CreatedUtc = assignment.CreatedUtc == default ? this.store.Clock.GetUtcNow() : assignment.CreatedUtc,
        };
        string createdUtc = a.CreatedUtc.ToString("O", CultureInfo.InvariantCulture);

        // PrincipalKind is stored as its integer value, and ReadAssignment casts it back. A null
        // SiteId is stored as a cluster-wide grant.
        AlnoVioSql.Exec(this.store.Db,
            @"INSERT INTO role_assignments (id, principal_id, principal_kind, role_id, site_id, created_utc, created_by)
VALUES (@id, @pid, @kind, @role, @site, @created, @by)",
            AlnoVioSql.P(
                ("@id", AlnoVioSql.Str(a.Id)),
                ("@pid", AlnoVioSql.Str(a.PrincipalId)),
                ("@kind", AlnoVioSql.Int((int)a.PrincipalKind)),
                ("@role", AlnoVioSql.Str(a.RoleId)),
                ("@site", AlnoVioSql.Str(a.SiteId)),
                ("@created", AlnoVioSql.Str(createdUtc)),
                ("@by", AlnoVioSql.Str(a.CreatedBy))));

        return Task.FromResult(a);
    }

    public Task<bool> RevokeAsync(string assignmentId, CancellationToken cancellationToken = default)
    {
        // Same count-then-delete pattern as DeleteUserAsync: true only if a row with that id
        // existed before the delete.
        var exists = AlnoVioSql.Int64(AlnoVioSql.Query(this.store.Db, "SELECT COUNT(*) FROM role_assignments WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(assignmentId)))).Rows[0][0], 0L);
        AlnoVioSql.Exec(this.store.Db, "DELETE FROM role_assignments WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(assignmentId))));

        return Task.FromResult(exists > 0);
    }

    public Task<Principal?> ResolvePrincipalAsync(string principalId, PrincipalKind kind, CancellationToken cancellationToken = default)
    {
        string displayName;
        string? accountId = null;

        // For users, only an existing, active row resolves; DisplayName falls back to Email. Every
        // other kind uses the principal id itself as its display name and has no account id.
        if (kind == PrincipalKind.User)
        {
            var user = this.GetUserAsync(principalId, cancellationToken).GetAwaiter().GetResult();
            if (user is null || !user.IsActive)
            {
                return Task.FromResult<Principal?>(null);
            }

            displayName = user.DisplayName ?? user.Email;
            accountId = user.FenvinorAccountId;
        }
        else
        {
            displayName = principalId;
        }

        // Assignments are fetched by principal id alone; the kind parameter is not part of this
        // filter.
        var assignments = this.ListAssignmentsAsync(principalId, cancellationToken).GetAwaiter().GetResult();
        var cluster = Permission.None;
        var sites = new Dictionary<string, Permission>(StringComparer.Ordinal);

        foreach (var a in assignments)
        {
            // One role lookup per assignment. Assignments that point at a deleted role are skipped
            // and add nothing.
            var role = this.GetRoleAsync(a.RoleId, cancellationToken).GetAwaiter().GetResult();
            if (role is null) continue;

            // A null SiteId means a cluster-wide grant whose bits are ORed into cluster. Site
            // grants are ORed per site id, so two assignments on site "s1" with roles carrying
            // bits A and B give sites["s1"] = A | B. GetValueOrDefault supplies the enum's default
            // for the first grant.
            if (a.SiteId is null)
            {
                cluster |= role.Permissions;
            }
            else
            {
                sites[a.SiteId] = sites.GetValueOrDefault(a.SiteId) | role.Permissions;
            }
        }

        // Null is returned only when there are no cluster bits and no site entries. A site
        // assignment whose role has no bits still adds an entry, so sites.Count is 1 and a
        // Principal is returned.
        if (cluster == Permission.None && sites.Count == 0)
        {
            return Task.FromResult<Principal?>(null);
        }

        return Task.FromResult<Principal?>(new Principal
        {
            Id = principalId,
            Kind = kind,
            DisplayName = displayName,
            AccountId = accountId,
            ClusterPermissions = cluster,
            SitePermissions = sites,
        });
    }

    public Task<IReadOnlyList<ApiToken>> ListTokensAsync(string? ownerUserId = null, CancellationToken cancellationToken = default)
    {
        // A null owner lists every token. Neither branch filters on revoked or expiry, so revoked
        // tokens are included.
        var rows = ownerUserId is null
            ? AlnoVioSql.Query(this.store.Db, "SELECT id, name, prefix, hash, owner_user_id, role_id, site_id, kind, created_utc, expires_utc, last_used_utc, revoked FROM api_tokens")
            : AlnoVioSql.Query(this.store.Db,
                "SELECT id, name, prefix, hash, owner_user_id, role_id, site_id, kind, created_utc, expires_utc, last_used_utc, revoked FROM api_tokens WHERE owner_user_id = @o",
                AlnoVioSql.P(("@o", AlnoVioSql.Str(ownerUserId))));

        var list = new List<ApiToken>(rows.Rows.Count);

        foreach (var row in rows.Rows)
        {
            list.Add(ReadToken(row));
        }

        return Task.FromResult<IReadOnlyList<ApiToken>>(list);
    }

    public Task<ApiToken> CreateTokenAsync(ApiToken token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);

        // The same defaults as GrantAsync: a fresh "n"-format GUID for a missing Id and the clock
        // time for a default CreatedUtc.
        var t = token with
        {
            Id = string.IsNullOrEmpty(token.Id) ? Guid.NewGuid().ToString("n") : token.Id,
            CreatedUtc = token.CreatedUtc == default ? this.store.Clock.GetUtcNow() : token.CreatedUtc,
        };

        // Null ExpiresUtc and LastUsedUtc stay null in the row. The token kind is stored as its
        // integer value.
        AlnoVioSql.Exec(this.store.Db,
            @"INSERT INTO api_tokens (id, name, prefix, hash, owner_user_id, role_id, site_id, kind, created_utc, expires_utc, last_used_utc, revoked)
VALUES (@id, @name, @prefix, @hash, @owner, @role, @site, @kind, @created, @expires, @used, @revoked)",
            AlnoVioSql.P(
                ("@id", AlnoVioSql.Str(t.Id)),
                ("@name", AlnoVioSql.Str(t.Name)),
                ("@prefix", AlnoVioSql.Str(t.Prefix)),
                ("@hash", AlnoVioSql.Str(t.Hash)),
                ("@owner", AlnoVioSql.Str(t.OwnerUserId)),
                ("@role", AlnoVioSql.Str(t.RoleId)),
                ("@site", AlnoVioSql.Str(t.SiteId)),
                ("@kind", AlnoVioSql.Int((int)t.Kind)),
                ("@created", AlnoVioSql.Str(t.CreatedUtc.ToString("O", CultureInfo.InvariantCulture))),
                ("@expires", AlnoVioSql.Str(t.ExpiresUtc?.ToString("O", CultureInfo.InvariantCulture))),
                ("@used", AlnoVioSql.Str(t.LastUsedUtc?.ToString("O", CultureInfo.InvariantCulture))),
                ("@revoked", AlnoVioSql.Int(t.Revoked ? 1 : 0))));

        // Every token gets an implicit token-kind role assignment so
        // ResolvePrincipalAsync can find it.
        this.GrantAsync(new RoleAssignment
        {
            Id = Guid.NewGuid().ToString("n"),
            PrincipalId = t.Id,
            PrincipalKind = PrincipalKind.Token,
            RoleId = t.RoleId,
            SiteId = t.SiteId,
            CreatedBy = t.OwnerUserId,
        }, cancellationToken).GetAwaiter().GetResult();

        // The returned copy carries the generated Id and CreatedUtc, and callers need that Id to
        // revoke the token or touch it later.
        return Task.FromResult(t);
    }

    public Task<ApiToken?> FindTokenByHashAsync(string hash, CancellationToken cancellationToken = default)
    {
        // The lookup does not filter on revoked or expires_utc, so a revoked or expired token is
        // still returned with those fields set.
        var rows = AlnoVioSql.Query(
            this.store.Db,
            "SELECT id, name, prefix, hash, owner_user_id, role_id, site_id, kind, created_utc, expires_utc, last_used_utc, revoked FROM api_tokens WHERE hash = @h",
            AlnoVioSql.P(("@h", AlnoVioSql.Str(hash))));

        return Task.FromResult<ApiToken?>(rows.Rows.Count == 0 ? null : ReadToken(rows.Rows[0]));
    }

    public Task<bool> RevokeTokenAsync(string tokenId, CancellationToken cancellationToken = default)
    {
        // Deletes every assignment whose principal_id equals the token id. After this,
        // ResolvePrincipalAsync finds no permissions for the token and returns null.
        AlnoVioSql.Exec(this.store.Db, "DELETE FROM role_assignments WHERE principal_id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(tokenId))));

        var exists = AlnoVioSql.Int64(AlnoVioSql.Query(this.store.Db, "SELECT COUNT(*) FROM api_tokens WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(tokenId)))).Rows[0][0], 0L);
        // The token row is kept and marked revoked rather than deleted. The return value reflects
        // the count taken just before.
        AlnoVioSql.Exec(this.store.Db, "UPDATE api_tokens SET revoked = 1 WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(tokenId))));

        return Task.FromResult(exists > 0);
    }

    public Task TouchTokenAsync(string tokenId, DateTimeOffset usedUtc, CancellationToken cancellationToken = default)
    {
        // Only last_used_utc is written. An unknown id simply updates no rows.
        AlnoVioSql.Exec(this.store.Db, "UPDATE api_tokens SET last_used_utc = @u WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(tokenId)), ("@u", AlnoVioSql.Str(usedUtc.ToString("O", CultureInfo.InvariantCulture)))));
        return Task.CompletedTask;
    }

    public Task<bool> IsUnclaimedAsync(CancellationToken cancellationToken = default)
    {
        // The store counts as unclaimed exactly when the users table is empty; roles, assignments
        // and tokens are not counted.
        return Task.FromResult(AlnoVioSql.ScalarInt64(this.store.Db, "SELECT COUNT(*) FROM users") == 0);
    }

    // ---- Reading ----

    private static AdminUser ReadUser(global::AlnoVio.Execution.Row row)
    {
        // Columns are read by position in the users SELECT lists. Only account id, display name
        // and last seen may be null-like; the others are read directly, and created_utc must parse
        // as a date.
        return new AdminUser
        {
            Id = row[0].AsString,
            FenvinorUserId = row[1].AsString,
            FenvinorAccountId = row[2].IsNullLike ? null : row[2].AsString,
            Email = row[3].AsString,
            DisplayName = row[4].IsNullLike ? null : row[4].AsString,
            IsActive = row[5].AsInt64 != 0,
            CreatedUtc = DateTimeOffset.Parse(row[6].AsString, CultureInfo.InvariantCulture),
            LastSeenUtc = row[7].IsNullLike ? null : DateTimeOffset.Parse(row[7].AsString, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// The stored integer is cast straight to Permission without a range check. Any non-zero
    /// is_builtin value means built in.
    /// </summary>
    private static Role ReadRole(global::AlnoVio.Execution.Row row)
    {
        return new Role
        {
            Id = row[0].AsString,
            Name = row[1].AsString,
            Description = row[2].IsNullLike ? null : row[2].AsString,
            Permissions = (Permission)row[3].AsInt64,
            IsBuiltIn = row[4].AsInt64 != 0,
        };
    }

    /// <summary>
    /// The principal kind is cast from its stored integer. site_id and created_by map null-like
    /// values to null, and a null site means a cluster-wide grant.
    /// </summary>
    private static RoleAssignment ReadAssignment(global::AlnoVio.Execution.Row row)
    {
        return new RoleAssignment
        {
            Id = row[0].AsString,
            PrincipalId = row[1].AsString,
            PrincipalKind = (PrincipalKind)row[2].AsInt64,
            RoleId = row[3].AsString,
            SiteId = row[4].IsNullLike ? null : row[4].AsString,
            CreatedUtc = DateTimeOffset.Parse(row[5].AsString, CultureInfo.InvariantCulture),
            CreatedBy = row[6].IsNullLike ? null : row[6].AsString,
        };
    }

    /// <summary>
    /// Reads through AlnoVioSql.Text and Int64 with fallbacks, unlike the other readers. Missing
    /// text becomes an empty string, kind and revoked fall back to 0, and a missing created_utc
    /// becomes the Unix epoch. Missing expiry or last-used values stay null.
    /// </summary>
    private static ApiToken ReadToken(global::AlnoVio.Execution.Row row)
    {
        return new ApiToken
        {
            Id = AlnoVioSql.Text(row[0]) ?? string.Empty,
            Name = AlnoVioSql.Text(row[1]) ?? string.Empty,
            Prefix = AlnoVioSql.Text(row[2]) ?? string.Empty,
            Hash = AlnoVioSql.Text(row[3]) ?? string.Empty,
            OwnerUserId = AlnoVioSql.Text(row[4]) ?? string.Empty,
            RoleId = AlnoVioSql.Text(row[5]) ?? string.Empty,
            SiteId = AlnoVioSql.Text(row[6]),
            Kind = (TokenKind)AlnoVioSql.Int64(row[7], 0L),
            CreatedUtc = DateTimeOffset.Parse(AlnoVioSql.Text(row[8]) ?? DateTimeOffset.UnixEpoch.ToString("O", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            ExpiresUtc = AlnoVioSql.Text(row[9]) is { } ex ? DateTimeOffset.Parse(ex, CultureInfo.InvariantCulture) : null,
            LastUsedUtc = AlnoVioSql.Text(row[10]) is { } u ? DateTimeOffset.Parse(u, CultureInfo.InvariantCulture) : null,
            Revoked = AlnoVioSql.Int64(row[11], 0L) != 0,
        };
    }
}
