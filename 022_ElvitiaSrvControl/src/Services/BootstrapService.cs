using Elvitia.Srv.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Makes the control plane usable the first time it starts.
///
/// Each step is idempotent: it initialises the store; guarantees the secrets
/// a lead node authenticates with exist; ensures the analytics hash key; and
/// publishes the control-plane URL into cluster settings when the
/// configuration changes it. On an install without users it also mints a
/// bootstrap Owner token.
/// </summary>
public sealed class BootstrapService : IHostedService
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly ILogger<BootstrapService> _logger;

    public BootstrapService(ISrvStore store, ControlOptions options, ILogger<BootstrapService> logger)
    {
        _store = store;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Runs first because every later step reads or writes the store.
        await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);

        var dataPlaneToken = await EnsureSecretAsync("dataplane.token", "data-plane.token", cancellationToken)
            .ConfigureAwait(false);
        // The join token is ensured as well, but not surfaced again here.
        await EnsureSecretAsync("cluster.join-token", "join.token", cancellationToken).ConfigureAwait(false);

        // Analytics are stored keyed, so two requests from the same client
        // can be recognised as the same visitor without holding their IP
        // verbatim. The key must be stable for grouping to mean anything.
        var clientKey = await _store.Cluster.GetValueAsync("analytics.client-hash-key", cancellationToken)
            .ConfigureAwait(false);
        // Set only when absent, so restarts keep the same key. A new key would group later
        // visitors apart from earlier ones. 32 random bytes encode to 44 Base64 characters.
        if (clientKey is null)
        {
            await _store.Cluster.SetValueAsync(
                "analytics.client-hash-key",
                Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
                cancellationToken).ConfigureAwait(false);
        }

        // Version 0 means nothing was ever published; one bump moves a fresh store past it.
        if (await _store.Cluster.GetConfigVersionAsync(cancellationToken).ConfigureAwait(false) == 0)
        {
            _ = await _store.Cluster.BumpConfigVersionAsync(cancellationToken).ConfigureAwait(false);
        }

        var settings = await _store.Cluster.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        var publicUrl = _options.ResolvePublicUrl();
        // Saved and bumped only when the URL differs, so an unchanged URL does not bump the
        // version on every restart.
        if (string.IsNullOrWhiteSpace(settings.ControlPlaneUrl) ||
            !string.Equals(settings.ControlPlaneUrl, publicUrl, StringComparison.Ordinal))
        {
            await _store.Cluster.SaveSettingsAsync(settings with { ControlPlaneUrl = publicUrl }, cancellationToken)
                .ConfigureAwait(false);
            _ = await _store.Cluster.BumpConfigVersionAsync(cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Control plane ready. The lead authenticates with the token in {Path}.",
            Path.Combine(_options.StateDirectory, "data-plane.token"));

        // First run of an install that has no owner yet gets one minted,
        // so the operator can reach the admin client at all. The token is
        // surfaced once — the store keeps only its hash. This is a
        // bootstrap credential: revoke it once a real Owner exists.
        var unclaimed = await _store.Access.IsUnclaimedAsync(cancellationToken).ConfigureAwait(false);
        if (unclaimed)
        {
            _logger.LogWarning(
                "No users yet. The first person to sign in becomes Owner — do that before exposing this.");
            await EnsureOwnerTokenAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Seeds a login Owner credential on a fresh install. Skipped while an
    /// unrevoked bootstrap owner token exists.
    /// </summary>
    private async Task EnsureOwnerTokenAsync(CancellationToken cancellationToken)
    {
        var existing = await _store.Access.ListTokensAsync(null, cancellationToken).ConfigureAwait(false);
        foreach (var t in existing)
        {
            // Matched by exact name and not revoked. Revoking it, or renaming it, lets the next
            // restart mint another.
            if (string.Equals(t.Name, "bootstrap owner", StringComparison.Ordinal) && !t.Revoked)
            {
                _logger.LogInformation(
                    "A bootstrap owner token already exists. If it has been lost, revoke it in the admin client and restart to mint another.");
                return;
            }
        }

        var minted = Auth.ApiTokens.Mint();
        // A login token stands for one person: it carries that person as
        // its principal and the chosen role as its ceiling. Reusing the
        // user's id as the token id keeps the mapping obvious.
        var userId = Guid.NewGuid().ToString("n");
        await _store.Access.CreateTokenAsync(new()
        {
            Id = userId,
            Name = "bootstrap owner",
            Prefix = minted.DisplayPrefix,
            Hash = minted.Hash,
            OwnerUserId = userId,
            RoleId = "role-owner",
            Kind = Abstractions.Admin.TokenKind.Automation,
            CreatedUtc = DateTimeOffset.UtcNow,
        }, cancellationToken).ConfigureAwait(false);
        // The grant gives the user the owner role; the token's RoleId is only its ceiling.
        await _store.Access.GrantAsync(new()
        {
            Id = Guid.NewGuid().ToString("n"),
            PrincipalId = userId,
            PrincipalKind = Abstractions.Admin.PrincipalKind.User,
            RoleId = "role-owner",
            CreatedUtc = DateTimeOffset.UtcNow,
            CreatedBy = "bootstrap",
        }, cancellationToken).ConfigureAwait(false);

        // The store keeps only the hash, so this file is the only place the value is written. If
        // the write fails, only a warning is logged; revoking and restarting mints a new one.
        var path = Path.Combine(_options.StateDirectory, "owner.token");
        await WriteSecretFileAsync(path, minted.Value, cancellationToken).ConfigureAwait(false);

        _logger.LogWarning(
            "Minted a bootstrap Owner token and wrote it to {Path}. Sign in with 'srv auth login --server <url> --token <token>'. Revoke it once a real Owner exists.",
            path);
    }

    /// <summary>
    /// Returns the value for a secret, adopting its file or minting and
    /// persisting one on first start. The value is also written to a file in the state directory —
    /// it is the thing an operator configures the data plane with, so it
    /// has to be reachable without a database client.
    /// </summary>
    private async Task<string> EnsureSecretAsync(string key, string fileName, CancellationToken cancellationToken)
    {
        var existing = await _store.Cluster.GetValueAsync(key, cancellationToken).ConfigureAwait(false);
        // An empty stored value counts as missing and is replaced.
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        // A file already in the state directory (the setup form writes the lead's token there
        // before the first start) is adopted; otherwise a value is minted and written. An existing
        // secret whose file was deleted is not written out again.
        var path = Path.Combine(_options.StateDirectory, fileName);
        var value = File.Exists(path) ? (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim() : "";
        if (value.Length == 0)
        {
            value = Auth.ApiTokens.Mint().Value;
            await WriteSecretFileAsync(path, value, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Generated {Key} and wrote it to {Path}.", key, path);
        }
        await _store.Cluster.SetValueAsync(key, value, cancellationToken).ConfigureAwait(false);
        return value;
    }

    /// <summary>
    /// Writes a secret value to a state-directory file with owner-only
    /// permissions where the platform offers them. A write failure is not
    /// fatal — the value still lives in the database — so it is logged
    /// rather than thrown.
    /// </summary>
    private async Task WriteSecretFileAsync(string path, string value, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var fileOptions = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                fileOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            await using (var writer = new StreamWriter(path, fileOptions))
            {
                await writer.WriteAsync(value.AsMemory(), cancellationToken).ConfigureAwait(false);
            }
            // SetUnixFileMode is not supported on Windows, hence the guard; elsewhere the file
            // ends up owner read/write only.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not write {Path}; read the value from the database instead.", path);
        }
    }
}
