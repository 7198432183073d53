/*
 * Prepares the host's storage at start-up and creates the config, data and logs folders. On
 * non-Windows systems it limits the root folder to its owner. It writes default host settings and
 * a new admin token only when those files are absent, so existing ones are left untouched. The
 * policy store then saves a fresh empty policy, or reloads the one already on disk. All the work
 * runs synchronously, and the returned task is already complete.
 */
using System.Text.Json;
using Zaltaria.Core.Auth;
using Zaltaria.Core.Config;
using Zaltaria.Core.Policy;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Core.Bootstrap;

/// <summary>
/// On first start, this creates the folder layout, default host settings, the admin token and an empty policy. On
/// later starts it reloads the existing policy.
/// </summary>
public sealed class HostBootstrap : IHostBootstrap
{
    private static readonly JsonSerializerOptions HostSettingsJson = new()
    {
        WriteIndented = true
    };

    private readonly ZaltariaPaths _paths;
    private readonly IPolicyStore _policyStore;
    private readonly ILogger<HostBootstrap> _logger;

    public HostBootstrap(
        ZaltariaPaths paths,
        IPolicyStore policyStore,
        ILogger<HostBootstrap> logger)
    {
        _paths = paths;
        _policyStore = policyStore;
        _logger = logger;
    }

    /// <summary>
    /// Set only on the run that creates the admin token file; it stays null when the file already
    /// existed.
    /// </summary>
    public string? AdminTokenPlaintextForFirstRun { get; private set; }

    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        Directory.CreateDirectory(_paths.DataDir);
        Directory.CreateDirectory(_paths.LogsDir);
        RestrictDirectory(_paths.Root);

        if (!File.Exists(_paths.HostSettingsPath))
        {
            // Written only when the file is missing, so edits to an existing settings file survive
            // restarts.
            var defaults = new
            {
                ListenUrl = "http://127.0.0.1:17322",
                CompanionAutorun = false
            };
            File.WriteAllText(
                _paths.HostSettingsPath,
                JsonSerializer.Serialize(defaults, HostSettingsJson));
        }

        // The admin token is generated once; its plaintext is handed back only on that run.
        if (!File.Exists(_paths.AdminTokenPath))
        {
            var token = TokenHasher.GenerateAdminToken();
            File.WriteAllText(_paths.AdminTokenPath, token);
            if (!OperatingSystem.IsWindows())
            {
                // Unlike RestrictDirectory, this call is not wrapped, so a failure here propagates
                // to the caller.
                File.SetUnixFileMode(_paths.AdminTokenPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            AdminTokenPlaintextForFirstRun = token;
        }

        if (!File.Exists(_paths.PolicyPath))
        {
            // A missing policy file is seeded through the store rather than written directly, so
            // the store's in-memory policy matches the disk.
            _policyStore.Save(PolicyStore.CreateEmpty());
        }
        else
        {
            _policyStore.Reload();
        }

        return Task.CompletedTask;
    }

    private static void RestrictDirectory(string path)
    {
        // Windows has no Unix file modes to set, so the folder keeps its inherited access.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch
        {
            // best-effort on non-Windows
        }
    }
}
