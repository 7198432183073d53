/*
 * Persists TLS certificates, their subject names, revocation records and key/value issuance state
 * in tables of the database exposed by the shared AlnoVioSrvStore, and seals PKCS#12 bytes and
 * passwords with the store's protector. Every method runs its queries synchronously and returns an
 * already completed task, without observing the cancellation token. Reads of certificate rows all
 * go through ReadMany, which expects the six-column SELECT order used by the queries and loads
 * each row's subject names with a separate query.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlnoVio.Execution;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// Certificate rows, their subject names, revocations and issuance-state values all go through the
/// database held by the shared AlnoVioSrvStore, with key material passed through its protector.
/// </summary>
internal sealed class AlnoVioCertificateStore : ICertificateStore
{
    /// <summary>
    /// Shared store that supplies both the database handle (Db) and the protector used to seal and
    /// unseal key material.
    /// </summary>
    private AlnoVioSrvStore _store;

    public AlnoVioCertificateStore(AlnoVioSrvStore store)
    {
        _store = store;
    }

    public Task<IReadOnlyList<CertificateDescriptor>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Rows come back ordered by the stored not_after_utc text, which SaveAsync writes in the
        // round-trip "O" format.
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT id, thumbprint, source, not_before_utc, not_after_utc, revoked_utc FROM certificates ORDER BY not_after_utc");
        return Task.FromResult(ReadMany(res));
    }

    public Task<CertificateDescriptor?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT id, thumbprint, source, not_before_utc, not_after_utc, revoked_utc FROM certificates WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        var descriptors = ReadMany(res);
        // Only the first descriptor is used, and null is returned when no row has that id.
        return Task.FromResult(descriptors.Count > 0 ? descriptors[0] : null)!;
    }

    public Task<CertificateDescriptor?> FindForHostAsync(string host, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        string normalized = host.Trim().TrimEnd('.').ToLowerInvariant();
        // Exact match first.
        QueryResult exact = AlnoVioSql.Query(_store.Db, """
            SELECT c.id, c.thumbprint, c.source, c.not_before_utc, c.not_after_utc, c.revoked_utc
            FROM certificates c
            JOIN certificate_subjects s ON s.certificate_id = c.id
            WHERE s.subject_name = @exact AND c.revoked_utc IS NULL
            ORDER BY c.not_after_utc DESC
            """,
            AlnoVioSql.P(("@exact", AlnoVioSql.Str(normalized))));
        var exactMatches = ReadMany(exact);
        // Among non-revoked exact matches, the one with the latest not_after_utc wins because of
        // the DESC ordering, and the wildcard lookup is skipped.
        if (exactMatches.Count > 0)
        {
            return Task.FromResult(exactMatches[0])!;
        }

        // The wildcard replaces only the first label: "a.b.example.com" becomes "*.b.example.com".
        // A host with no dot, such as "localhost", or one starting with a dot gets no wildcard,
        // and null is returned.
        int dot = normalized.IndexOf('.', StringComparison.Ordinal);
        string? wildcard = dot > 0 ? "*." + normalized[(dot + 1)..] : null;
        if (wildcard is null)
        {
            return Task.FromResult<CertificateDescriptor?>(null);
        }
        QueryResult wild = AlnoVioSql.Query(_store.Db, """
            SELECT c.id, c.thumbprint, c.source, c.not_before_utc, c.not_after_utc, c.revoked_utc
            FROM certificates c
            JOIN certificate_subjects s ON s.certificate_id = c.id
            WHERE s.subject_name = @wild AND c.revoked_utc IS NULL
            ORDER BY c.not_after_utc DESC
            """,
            AlnoVioSql.P(("@wild", AlnoVioSql.Str(wildcard))));
        var wildMatches = ReadMany(wild);
        return Task.FromResult(wildMatches.Count > 0 ? wildMatches[0] : null)!;
    }

    public Task<CertificateDescriptor> SaveAsync(CertificateDescriptor descriptor, byte[] pkcs12, string? password, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(pkcs12);

        // Key material is sealed before any write, so the table only ever receives protected
        // bytes. A null password is stored as a database NULL, and a non-null one is sealed as its
        // UTF-8 bytes.
        byte[] protectedBlob = _store.Protector.Protect(pkcs12);
        byte[]? protectedPassword = password is null
            ? null
            : _store.Protector.Protect(Encoding.UTF8.GetBytes(password));

        // An existence probe chooses between INSERT and UPDATE, which makes SaveAsync an upsert
        // keyed on descriptor.Id.
        bool exists = AlnoVioSql.Query(_store.Db,
            "SELECT id FROM certificates WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(descriptor.Id)))).Rows.Count > 0;

        if (!exists)
        {
            AlnoVioSql.Exec(_store.Db, """
                INSERT INTO certificates (
                    id, thumbprint, source, not_before_utc, not_after_utc, revoked_utc,
                    pkcs12_protected, password_protected)
                VALUES (@id, @thumb, @source, @nb, @na, @rev, @pkcs, @pw)
                """,
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(descriptor.Id)),
                    ("@thumb", AlnoVioSql.Str(descriptor.Thumbprint)),
                    ("@source", AlnoVioSql.Int((int)descriptor.Source)),
                    ("@nb", AlnoVioSql.Str(descriptor.NotBeforeUtc.ToString("O", CultureInfo.InvariantCulture))),
                    ("@na", AlnoVioSql.Str(descriptor.NotAfterUtc.ToString("O", CultureInfo.InvariantCulture))),
                    ("@rev", AlnoVioSql.Str(descriptor.RevokedUtc?.ToString("O", CultureInfo.InvariantCulture))),
                    ("@pkcs", AlnoVioSql.Blob(protectedBlob)),
                    ("@pw", protectedPassword is null ? ElvitiaValue.Null : AlnoVioSql.Blob(protectedPassword))));
        }
        else
        {
            // The UPDATE leaves revoked_utc untouched, so a revocation time written by RevokeAsync
            // is not cleared by a later save.
            AlnoVioSql.Exec(_store.Db, """
                UPDATE certificates SET thumbprint = @thumb, source = @source, not_before_utc = @nb,
                    not_after_utc = @na, pkcs12_protected = @pkcs, password_protected = @pw
                WHERE id = @id
                """,
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(descriptor.Id)),
                    ("@thumb", AlnoVioSql.Str(descriptor.Thumbprint)),
                    ("@source", AlnoVioSql.Int((int)descriptor.Source)),
                    ("@nb", AlnoVioSql.Str(descriptor.NotBeforeUtc.ToString("O", CultureInfo.InvariantCulture))),
                    ("@na", AlnoVioSql.Str(descriptor.NotAfterUtc.ToString("O", CultureInfo.InvariantCulture))),
                    ("@pkcs", AlnoVioSql.Blob(protectedBlob)),
                    ("@pw", protectedPassword is null ? ElvitiaValue.Null : AlnoVioSql.Blob(protectedPassword))));
        }

        // Re-write subjects each save — simplest correct path.
        AlnoVioSql.Exec(_store.Db, "DELETE FROM certificate_subjects WHERE certificate_id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(descriptor.Id))));
        // Subjects are stored trimmed and lower-cased so that FindForHostAsync's normalized exact
        // and wildcard lookups can match them.
        foreach (string subject in descriptor.SubjectNames)
        {
            AlnoVioSql.Exec(_store.Db,
                "INSERT INTO certificate_subjects (certificate_id, subject_name) VALUES (@id, @name)",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(descriptor.Id)),
                    ("@name", AlnoVioSql.Str(subject.Trim().ToLowerInvariant()))));
        }
        // The returned copy has Pkcs12Base64 cleared, so this result does not carry the
        // certificate material in that property.
        return Task.FromResult(descriptor with { Pkcs12Base64 = null })!;
    }

    public Task<(byte[] Pkcs12, string? Password)?> GetMaterialAsync(string id, CancellationToken cancellationToken = default)
    {
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT pkcs12_protected, password_protected FROM certificates WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        // Null means either that there is no row or, below, that the sealed blob column does not
        // hold binary data.
        if (res.Rows.Count == 0)
        {
            return Task.FromResult<(byte[] Pkcs12, string? Password)?>(null);
        }
        Row row = res.Rows[0];
        ElvitiaValue blobValue = row[0];
        if (blobValue.TypeCode != ElvitiaTypeCode.Binary)
        {
            return Task.FromResult<(byte[] Pkcs12, string? Password)?>(null);
        }
        byte[] pkcs12 = _store.Protector.Unprotect(blobValue.AsBinary.ToArray());
        string? password = null;
        ElvitiaValue pwValue = row[1];
        // The password is unsealed and decoded as UTF-8 only when a binary value is present, so a
        // certificate saved without a password yields a null Password.
        if (!pwValue.IsNullLike && pwValue.TypeCode == ElvitiaTypeCode.Binary)
        {
            password = Encoding.UTF8.GetString(_store.Protector.Unprotect(pwValue.AsBinary.ToArray()));
        }
        return Task.FromResult<(byte[] Pkcs12, string? Password)?>((pkcs12, password));
    }

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // The row count is read before deleting, so the result reports whether the certificate
        // existed, and deleting an unknown id returns false.
        long before = AlnoVioSql.Query(_store.Db, "SELECT id FROM certificates WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id)))).Rows.Count;
        AlnoVioSql.Exec(_store.Db, "DELETE FROM certificates WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        // Subject rows are removed as well, while rows in certificate_revocations are kept.
        AlnoVioSql.Exec(_store.Db, "DELETE FROM certificate_subjects WHERE certificate_id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        return Task.FromResult(before > 0);
    }

    public Task<IReadOnlyList<CertificateDescriptor>> ListExpiringAsync(DateTimeOffset beforeUtc, CancellationToken cancellationToken = default)
    {
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT id, thumbprint, source, not_before_utc, not_after_utc, revoked_utc FROM certificates WHERE revoked_utc IS NULL");
        var all = ReadMany(res);
        // Expiry is filtered in memory with a strict comparison: with beforeUtc at
        // 2025-01-01T00:00Z, a certificate ending exactly then is excluded and one ending a second
        // earlier is included, soonest first.
        return Task.FromResult<IReadOnlyList<CertificateDescriptor>>(
            all.Where(c => c.NotAfterUtc < beforeUtc).OrderBy(c => c.NotAfterUtc).ToList());
    }

    public Task<bool> RevokeAsync(CertificateRevocationRecord revocation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        QueryResult existing = AlnoVioSql.Query(_store.Db,
            "SELECT serial_number FROM certificate_revocations WHERE serial_number = @s",
            AlnoVioSql.P(("@s", AlnoVioSql.Str(revocation.SerialNumber))));
        // A serial number is recorded only once, so a repeat revocation returns false and changes
        // nothing.
        if (existing.Rows.Count > 0)
        {
            return Task.FromResult(false);
        }
        AlnoVioSql.Exec(_store.Db, """
            INSERT INTO certificate_revocations (serial_number, certificate_id, revoked_utc, reason, not_after_utc)
            VALUES (@s, @cid, @r, @reason, @exp)
            """,
            AlnoVioSql.P(
                ("@s", AlnoVioSql.Str(revocation.SerialNumber)),
                ("@cid", AlnoVioSql.Str(revocation.CertificateId)),
                ("@r", AlnoVioSql.Str(revocation.RevokedUtc.ToString("O", CultureInfo.InvariantCulture))),
                ("@reason", AlnoVioSql.Str(revocation.Reason.ToString())),
                ("@exp", AlnoVioSql.Str(revocation.ExpiresUtc.ToString("O", CultureInfo.InvariantCulture)))));
        // The certificate row is marked revoked only when an id is given, which takes it out of
        // FindForHostAsync and ListExpiringAsync results.
        if (!string.IsNullOrEmpty(revocation.CertificateId))
        {
            AlnoVioSql.Exec(_store.Db, "UPDATE certificates SET revoked_utc = @r WHERE id = @id",
                AlnoVioSql.P(
                    ("@id", AlnoVioSql.Str(revocation.CertificateId)),
                    ("@r", AlnoVioSql.Str(revocation.RevokedUtc.ToString("O", CultureInfo.InvariantCulture)))));
        }
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<CertificateRevocationRecord>> ListRevocationsAsync(DateTimeOffset asOfUtc, CancellationToken cancellationToken = default)
    {
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT serial_number, certificate_id, revoked_utc, reason, not_after_utc FROM certificate_revocations");
        var list = new List<CertificateRevocationRecord>();
        foreach (Row row in res.Rows)
        {
            DateTimeOffset notAfter = DateTimeOffset.Parse(row[4].AsString, CultureInfo.InvariantCulture);
            // Revocations whose expiry is at or before asOfUtc are dropped, so a record expiring
            // exactly at asOfUtc is not listed.
            if (notAfter <= asOfUtc)
            {
                continue;
            }
            // Reason is stored by its enum name, and text that does not parse falls back to
            // RevocationReason.Unspecified.
            list.Add(new CertificateRevocationRecord
            {
                SerialNumber = row[0].AsString,
                CertificateId = row[1].IsNullLike ? null : row[1].AsString,
                RevokedUtc = DateTimeOffset.Parse(row[2].AsString, CultureInfo.InvariantCulture),
                Reason = Enum.TryParse<RevocationReason>(row[3].AsString, out RevocationReason reason) ? reason : RevocationReason.Unspecified,
                ExpiresUtc = notAfter,
            });
        }
        return Task.FromResult<IReadOnlyList<CertificateRevocationRecord>>(list);
    }

    public Task<string?> GetAcmeStateAsync(string key, CancellationToken cancellationToken = default)
    {
        QueryResult res = AlnoVioSql.Query(_store.Db,
            "SELECT setting_value FROM acme_state WHERE setting_key = @k",
            AlnoVioSql.P(("@k", AlnoVioSql.Str(key))));
        // A missing key yields null, which SetAcmeStateAsync relies on to choose INSERT.
        return Task.FromResult(res.Rows.Count == 0 ? null : res.Rows[0][0].AsString)!;
    }

    public Task SetAcmeStateAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // The upsert reads the key first through GetAcmeStateAsync, then inserts a new row or
        // updates the existing one.
        if (GetAcmeStateAsync(key, cancellationToken).GetAwaiter().GetResult() is null)
        {
            AlnoVioSql.Exec(_store.Db, "INSERT INTO acme_state (setting_key, setting_value) VALUES (@k, @v)",
                AlnoVioSql.P(("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(value))));
        }
        else
        {
            AlnoVioSql.Exec(_store.Db, "UPDATE acme_state SET setting_value = @v WHERE setting_key = @k",
                AlnoVioSql.P(("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(value))));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Column indexes 0 to 5 must follow the order id, thumbprint, source, not_before_utc,
    /// not_after_utc, revoked_utc used by every caller's SELECT. The source integer is cast back to
    /// TlsMode, mirroring the (int) cast in SaveAsync.
    /// </summary>
    private IReadOnlyList<CertificateDescriptor> ReadMany(QueryResult result)
    {
        var list = new List<CertificateDescriptor>(result.Rows.Count);
        foreach (Row row in result.Rows)
        {
            string id = row[0].AsString;
            // Need to fetch subjects separately, since they live in their
            // own table.
            QueryResult sub = AlnoVioSql.Query(_store.Db,
                "SELECT subject_name FROM certificate_subjects WHERE certificate_id = @id",
                AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
            var subjects = sub.Rows.Select(r => r[0].AsString).ToList();

            // Dates are parsed from the invariant-culture round-trip strings written on save, and
            // a null-like revoked_utc becomes a null RevokedUtc.
            list.Add(new CertificateDescriptor
            {
                Id = id,
                Thumbprint = row[1].AsString,
                Source = (TlsMode)row[2].AsInt64,
                NotBeforeUtc = DateTimeOffset.Parse(row[3].AsString, CultureInfo.InvariantCulture),
                NotAfterUtc = DateTimeOffset.Parse(row[4].AsString, CultureInfo.InvariantCulture),
                RevokedUtc = row[5].IsNullLike ? null : DateTimeOffset.Parse(row[5].AsString, CultureInfo.InvariantCulture),
                SubjectNames = subjects,
            });
        }
        return list;
    }
}
