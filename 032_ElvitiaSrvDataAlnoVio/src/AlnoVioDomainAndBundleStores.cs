/*
 * Two SQL-backed stores keep managed domains, encrypted provider secrets and deployment bundles,
 * all through one shared AlnoVioSrvStore that supplies the database handle, a clock and a data
 * protector. Each public method runs its statements synchronously through AlnoVioSql and hands
 * back an already completed Task. Rows are turned back into records by column position in the
 * private ReadAll helpers, so each SELECT list must keep the order those indexes expect.
 * Timestamps are stored as round-trip "O" strings and enums as integers. Bundle version numbers
 * and the active flag are kept per site.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Elvitia.Srv.Abstractions.Admin;
namespace Elvitia.Srv.Data.AlnoVio {
	/// <summary>
	/// Implements IDomainStore over the domains and provider_secrets tables.
	/// </summary>
	internal sealed class AlnoVioDomainStore : IDomainStore {
		private AlnoVioSrvStore _store;
		public AlnoVioDomainStore(AlnoVioSrvStore store) {
			_store = store;
		}
		/// <summary>
		/// Rows come back sorted by name, and an empty table yields an empty list.
		/// </summary>
		public Task<IReadOnlyList<ManagedDomain>> ListAsync(CancellationToken cancellationToken = default) {
			return Task.FromResult<IReadOnlyList<ManagedDomain>>(ReadAll(AlnoVioSql.Query(_store.Db, "SELECT id, name, registrar_provider, dns_provider, status, expires_utc, auto_renew,\n       nameservers, site_id, account_id, created_utc, last_checked_utc\nFROM domains ORDER BY name")));
		}
		public Task<ManagedDomain> GetAsync(string id, CancellationToken cancellationToken = default) {
			return Find("id", id);
		}
		/// <summary>
		/// Applies the same normalization as UpsertAsync, so " Example.COM. " is looked up as
		/// "example.com", which is the stored form. A null name throws at Trim.
		/// </summary>
		public Task<ManagedDomain> FindByNameAsync(string name, CancellationToken cancellationToken = default) {
			return Find("name", name.Trim().TrimEnd('.').ToLowerInvariant());
		}
		/// <summary>
		/// The column name is joined straight into the SQL text, so it has to be a literal column
		/// such as "id" or "name". Only the value is passed as a parameter. Returns the first
		/// matching row, or null when none match.
		/// </summary>
		private Task<ManagedDomain> Find(string column, string value) {
			IReadOnlyList<ManagedDomain> domains = ReadAll(AlnoVioSql.Query(_store.Db, "SELECT id, name, registrar_provider, dns_provider, status, expires_utc, auto_renew,\n       nameservers, site_id, account_id, created_utc, last_checked_utc\nFROM domains WHERE " + column + " = @v", AlnoVioSql.P(("@v", AlnoVioSql.Str(value)))));
			return Task.FromResult<ManagedDomain>(domains.Count > 0 ? domains[0] : null);
		}
		public Task<ManagedDomain> UpsertAsync(ManagedDomain domain, CancellationToken cancellationToken = default) {
			ArgumentNullException.ThrowIfNull(domain, "domain");
			// The with expression builds a copy, so the caller's record is left unchanged. The
			// copy gets the normalized name, and a CreatedUtc still at its default value is filled
			// from the store clock. The Id is used exactly as given.
			ManagedDomain saved = domain with {
				Name = domain.Name.Trim().TrimEnd('.').ToLowerInvariant(),
				CreatedUtc = domain.CreatedUtc == default(DateTimeOffset) ? _store.Clock.GetUtcNow() : domain.CreatedUtc
			};
			// Whether a row with this id already exists decides between INSERT and UPDATE.
			global::AlnoVio.Execution.QueryResult existing = AlnoVioSql.Query(_store.Db, "SELECT id FROM domains WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(saved.Id))));
			// Nameservers are stored as one newline-joined string; ["ns1","ns2"] becomes
			// "ns1\nns2". ReadAll splits on newline and drops empty entries to restore the array.
			string nameservers = string.Join('\n', saved.Nameservers);
			string expires = saved.ExpiresUtc?.ToString("O", CultureInfo.InvariantCulture);
			string lastChecked = saved.LastCheckedUtc?.ToString("O", CultureInfo.InvariantCulture);
			if (existing.Rows.Count == 0) {
				AlnoVioSql.Exec(_store.Db, "INSERT INTO domains (id, name, registrar_provider, dns_provider, status, expires_utc, auto_renew, nameservers, site_id, account_id, created_utc, last_checked_utc)\nVALUES (@id, @name, @reg, @dns, @status, @exp, @renew, @ns, @site, @account, @created, @checked)", AlnoVioSql.P(
					("@id", AlnoVioSql.Str(saved.Id)),
					("@name", AlnoVioSql.Str(saved.Name)),
					("@reg", AlnoVioSql.Str(saved.RegistrarProvider)),
					("@dns", AlnoVioSql.Str(saved.DnsProvider)),
					("@status", AlnoVioSql.Int((int)saved.Status)),
					("@exp", AlnoVioSql.Str(expires)),
					("@renew", AlnoVioSql.Int(saved.AutoRenew ? 1 : 0)),
					("@ns", AlnoVioSql.Str(nameservers)),
					("@site", AlnoVioSql.Str(saved.SiteId)),
					("@account", AlnoVioSql.Str(saved.AccountId)),
					("@created", AlnoVioSql.Str(saved.CreatedUtc.ToString("O", CultureInfo.InvariantCulture))),
					("@checked", AlnoVioSql.Str(lastChecked))));
			} else {
				// created_utc is not in the SET list, so an update keeps the creation time written
				// by the first insert.
				AlnoVioSql.Exec(_store.Db, "UPDATE domains SET name = @name, registrar_provider = @reg, dns_provider = @dns, status = @status,\n    expires_utc = @exp, auto_renew = @renew, nameservers = @ns, site_id = @site, account_id = @account, last_checked_utc = @checked\nWHERE id = @id", AlnoVioSql.P(
					("@id", AlnoVioSql.Str(saved.Id)),
					("@name", AlnoVioSql.Str(saved.Name)),
					("@reg", AlnoVioSql.Str(saved.RegistrarProvider)),
					("@dns", AlnoVioSql.Str(saved.DnsProvider)),
					("@status", AlnoVioSql.Int((int)saved.Status)),
					("@exp", AlnoVioSql.Str(expires)),
					("@renew", AlnoVioSql.Int(saved.AutoRenew ? 1 : 0)),
					("@ns", AlnoVioSql.Str(nameservers)),
					("@site", AlnoVioSql.Str(saved.SiteId)),
					("@account", AlnoVioSql.Str(saved.AccountId)),
					("@checked", AlnoVioSql.Str(lastChecked))));
			}
			// Returns the normalized copy, not the argument that was passed in.
			return Task.FromResult(saved);
		}
		/// <summary>
		/// Counts matching rows before deleting, so the result is true only when a row with this id
		/// existed.
		/// </summary>
		public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default) {
			long count = AlnoVioSql.Query(_store.Db, "SELECT COUNT(*) FROM domains WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id)))).Rows[0][0].AsInt64;
			AlnoVioSql.Exec(_store.Db, "DELETE FROM domains WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
			return Task.FromResult(count > 0);
		}
		/// <summary>
		/// Secrets are stored as Base64 of the protector's output. Reading reverses that:
		/// Base64-decode, unprotect, then decode as UTF-8. A missing provider/key pair returns
		/// null.
		/// </summary>
		public Task<string> GetProviderSecretAsync(string provider, string key, CancellationToken cancellationToken = default) {
			global::AlnoVio.Execution.QueryResult result = AlnoVioSql.Query(_store.Db, "SELECT secret_value FROM provider_secrets WHERE provider = @p AND secret_key = @k", AlnoVioSql.P(("@p", AlnoVioSql.Str(provider)), ("@k", AlnoVioSql.Str(key))));
			if (result.Rows.Count == 0) {
				return Task.FromResult<string>(null);
			}
			byte[] plain = _store.Protector.Unprotect(Convert.FromBase64String(result.Rows[0][0].AsString));
			return Task.FromResult(System.Text.Encoding.UTF8.GetString(plain));
		}
		public Task SetProviderSecretAsync(string provider, string key, string value, CancellationToken cancellationToken = default) {
			// The new value is protected and Base64-encoded up front, which mirrors the decoding
			// in GetProviderSecretAsync.
			string protectedValue = Convert.ToBase64String(_store.Protector.Protect(System.Text.Encoding.UTF8.GetBytes(value)));
			// GetProviderSecretAsync returns null only when no row exists, because UTF-8 decoding
			// always gives a string. This check therefore selects INSERT or UPDATE. It also
			// decrypts the existing value, so any error from that step surfaces here before
			// anything is written.
			if (GetProviderSecretAsync(provider, key, cancellationToken).GetAwaiter().GetResult() == null) {
				AlnoVioSql.Exec(_store.Db, "INSERT INTO provider_secrets (provider, secret_key, secret_value) VALUES (@p, @k, @v)", AlnoVioSql.P(("@p", AlnoVioSql.Str(provider)), ("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(protectedValue))));
			} else {
				AlnoVioSql.Exec(_store.Db, "UPDATE provider_secrets SET secret_value = @v WHERE provider = @p AND secret_key = @k", AlnoVioSql.P(("@p", AlnoVioSql.Str(provider)), ("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(protectedValue))));
			}
			return Task.CompletedTask;
		}
		public Task<IReadOnlyList<string>> ListConfiguredProvidersAsync(CancellationToken cancellationToken = default) {
			global::AlnoVio.Execution.QueryResult result = AlnoVioSql.Query(_store.Db, "SELECT provider FROM provider_secrets");
			// The set removes repeats, since one provider can have several keys. Rows (a,x),
			// (b,y), (a,z) give [a, b] after the ordinal sort.
			HashSet<string> providers = new HashSet<string>(StringComparer.Ordinal);
			foreach (global::AlnoVio.Execution.Row row in result.Rows) {
				providers.Add(row[0].AsString);
			}
			return Task.FromResult((IReadOnlyList<string>)System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(providers, (string p) => p, StringComparer.Ordinal)));
		}
		/// <summary>
		/// Indexes 0 to 11 follow the SELECT column order used in ListAsync and Find. Nullable
		/// columns are checked with IsNullLike. created_utc is parsed without a check, so each row
		/// must have one.
		/// </summary>
		private static IReadOnlyList<ManagedDomain> ReadAll(global::AlnoVio.Execution.QueryResult result) {
			List<ManagedDomain> domains = new List<ManagedDomain>(result.Rows.Count);
			foreach (global::AlnoVio.Execution.Row row in result.Rows) {
				string nameservers = row[7].AsString;
				domains.Add(new ManagedDomain {
					Id = row[0].AsString,
					Name = row[1].AsString,
					RegistrarProvider = (row[2].IsNullLike ? null : row[2].AsString),
					DnsProvider = (row[3].IsNullLike ? null : row[3].AsString),
					Status = (DomainStatus)row[4].AsInt64,
					ExpiresUtc = (row[5].IsNullLike ? null : DateTimeOffset.Parse(row[5].AsString, CultureInfo.InvariantCulture)),
					AutoRenew = row[6].AsInt64 != 0,
					Nameservers = ((nameservers?.Length > 0) ? nameservers.Split('\n', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>()),
					SiteId = (row[8].IsNullLike ? null : row[8].AsString),
					AccountId = (row[9].IsNullLike ? null : row[9].AsString),
					CreatedUtc = DateTimeOffset.Parse(row[10].AsString, CultureInfo.InvariantCulture),
					LastCheckedUtc = (row[11].IsNullLike ? null : DateTimeOffset.Parse(row[11].AsString, CultureInfo.InvariantCulture))
				});
			}
			return domains;
		}
	}
	/// <summary>
	/// Implements IBundleStore over the bundles table, with versions and the active flag scoped to
	/// site_id.
	/// </summary>
	internal sealed class AlnoVioBundleStore : IBundleStore {
		private AlnoVioSrvStore _store;
		public AlnoVioBundleStore(AlnoVioSrvStore store) {
			_store = store;
		}
		/// <summary>
		/// Lists one site's bundles with the highest version first.
		/// </summary>
		public Task<IReadOnlyList<DeploymentBundle>> ListAsync(string siteId, CancellationToken cancellationToken = default) {
			return Task.FromResult<IReadOnlyList<DeploymentBundle>>(ReadAll(AlnoVioSql.Query(_store.Db, "SELECT id, site_id, kind, hash, size_bytes, storage_path, version, notes, uploaded_by, created_utc, is_active\nFROM bundles WHERE site_id = @site ORDER BY version DESC", AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId))))));
		}
		public Task<DeploymentBundle> GetAsync(string id, CancellationToken cancellationToken = default) {
			IReadOnlyList<DeploymentBundle> bundles = ReadAll(AlnoVioSql.Query(_store.Db, "SELECT id, site_id, kind, hash, size_bytes, storage_path, version, notes, uploaded_by, created_utc, is_active\nFROM bundles WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id)))));
			return Task.FromResult<DeploymentBundle>(bundles.Count > 0 ? bundles[0] : null);
		}
		/// <summary>
		/// Returns the first row the query yields among the site's bundles flagged active, or null
		/// when there are none.
		/// </summary>
		public Task<DeploymentBundle> GetActiveAsync(string siteId, CancellationToken cancellationToken = default) {
			IReadOnlyList<DeploymentBundle> bundles = ReadAll(AlnoVioSql.Query(_store.Db, "SELECT id, site_id, kind, hash, size_bytes, storage_path, version, notes, uploaded_by, created_utc, is_active\nFROM bundles WHERE site_id = @site AND is_active = 1", AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId)))));
			return Task.FromResult<DeploymentBundle>(bundles.Count > 0 ? bundles[0] : null);
		}
		public Task<DeploymentBundle> CreateAsync(DeploymentBundle bundle, CancellationToken cancellationToken = default) {
			ArgumentNullException.ThrowIfNull(bundle, "bundle");
			// COALESCE turns "no bundles yet" into 0, so a site's first bundle gets version 1. If
			// the site's max is 3, the next default is 4. A caller-supplied version above 0 is
			// kept as given.
			long latestVersion = AlnoVioSql.Query(_store.Db, "SELECT COALESCE(MAX(version), 0) FROM bundles WHERE site_id = @site", AlnoVioSql.P(("@site", AlnoVioSql.Str(bundle.SiteId)))).Rows[0][0].AsInt64;
			DeploymentBundle saved = bundle with {
				Id = (string.IsNullOrEmpty(bundle.Id) ? Guid.NewGuid().ToString("n") : bundle.Id),
				Version = ((bundle.Version > 0) ? bundle.Version : ((int)latestVersion + 1)),
				CreatedUtc = (bundle.CreatedUtc == default(DateTimeOffset) ? _store.Clock.GetUtcNow() : bundle.CreatedUtc)
			};
			// IsActive is inserted as supplied and other bundles of the site are left as they are.
			// ActivateAsync is the path that clears the others.
			AlnoVioSql.Exec(_store.Db, "INSERT INTO bundles (id, site_id, kind, hash, size_bytes, storage_path, version, notes, uploaded_by, created_utc, is_active)\nVALUES (@id, @site, @kind, @hash, @size, @path, @version, @notes, @by, @created, @active)", AlnoVioSql.P(
				("@id", AlnoVioSql.Str(saved.Id)),
				("@site", AlnoVioSql.Str(saved.SiteId)),
				("@kind", AlnoVioSql.Int((int)saved.Kind)),
				("@hash", AlnoVioSql.Str(saved.Hash)),
				("@size", AlnoVioSql.Int(saved.SizeBytes)),
				("@path", AlnoVioSql.Str(saved.StoragePath)),
				("@version", AlnoVioSql.Int(saved.Version)),
				("@notes", AlnoVioSql.Str(saved.Notes)),
				("@by", AlnoVioSql.Str(saved.UploadedBy)),
				("@created", AlnoVioSql.Str(saved.CreatedUtc.ToString("O", CultureInfo.InvariantCulture))),
				("@active", AlnoVioSql.Int(saved.IsActive ? 1 : 0))));
			return Task.FromResult(saved);
		}
		public Task<bool> ActivateAsync(string bundleId, CancellationToken cancellationToken = default) {
			// The bundle is loaded first to learn its site. An unknown id returns false without
			// touching any rows.
			DeploymentBundle bundle = GetAsync(bundleId, cancellationToken).GetAwaiter().GetResult();
			if (bundle == null) {
				return Task.FromResult(false);
			}
			// Every bundle of the site is cleared before the target is set. In the reverse order
			// the clear would also reset the newly activated bundle, leaving the site with none
			// active.
			AlnoVioSql.Exec(_store.Db, "UPDATE bundles SET is_active = 0 WHERE site_id = @site", AlnoVioSql.P(("@site", AlnoVioSql.Str(bundle.SiteId))));
			AlnoVioSql.Exec(_store.Db, "UPDATE bundles SET is_active = 1 WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(bundleId))));
			return Task.FromResult(true);
		}
		/// <summary>
		/// Same count-then-delete pattern as the domain store: true only when the id existed before
		/// the delete.
		/// </summary>
		public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default) {
			long count = AlnoVioSql.Query(_store.Db, "SELECT COUNT(*) FROM bundles WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id)))).Rows[0][0].AsInt64;
			AlnoVioSql.Exec(_store.Db, "DELETE FROM bundles WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
			return Task.FromResult(count > 0);
		}
		/// <summary>
		/// Indexes 0 to 10 follow the bundle SELECT column order. Kind is cast from the stored
		/// integer, and version is narrowed from Int64 to int.
		/// </summary>
		private static IReadOnlyList<DeploymentBundle> ReadAll(global::AlnoVio.Execution.QueryResult result) {
			List<DeploymentBundle> bundles = new List<DeploymentBundle>(result.Rows.Count);
			foreach (global::AlnoVio.Execution.Row row in result.Rows) {
				bundles.Add(new DeploymentBundle {
					Id = row[0].AsString,
					SiteId = row[1].AsString,
					Kind = (Elvitia.Srv.Abstractions.Sites.WorkloadKind)row[2].AsInt64,
					Hash = row[3].AsString,
					SizeBytes = row[4].AsInt64,
					StoragePath = row[5].AsString,
					Version = (int)row[6].AsInt64,
					Notes = (row[7].IsNullLike ? null : row[7].AsString),
					UploadedBy = (row[8].IsNullLike ? null : row[8].AsString),
					CreatedUtc = DateTimeOffset.Parse(row[9].AsString, CultureInfo.InvariantCulture),
					IsActive = row[10].AsInt64 != 0
				});
			}
			return bundles;
		}
	}
}
