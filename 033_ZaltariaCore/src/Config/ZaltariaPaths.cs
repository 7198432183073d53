/*
 * Works out where the host keeps its files and exposes each derived path as a read-only property.
 * The constructor resolves the channel first, then the root. An explicit config root is made
 * absolute; otherwise a per-OS location ending in the channel name is used. Every other path is a
 * fixed name under the root, config or data folder. Static helpers pick the channel from
 * environment variables and the install layout, and remove installed settings under the local
 * application data folder.
 */
namespace Zaltaria.Core.Config;

public sealed class ZaltariaPaths
{
    public const string ConfigRootEnvVar = "ZALTARIA_CONFIG_ROOT";

    /// <summary>Explicit channel override for launchers and tests.</summary>
    public const string ChannelEnvVar = "ZALTARIA_CHANNEL";

    /// <summary>Development channel (<c>%LocalAppData%\ZALTARIA\dev</c>).</summary>
    public const string DevChannel = "dev";

    /// <summary>Production channel (<c>%LocalAppData%\ZALTARIA\prod</c>).</summary>
    public const string ProdChannel = "prod";

    /// <summary>
    /// The channel is resolved even when configRoot is given, but in that case it is not part of
    /// the root path.
    /// </summary>
    public ZaltariaPaths(string? configRoot = null)
    {
        Channel = ResolveChannel();
        Root = string.IsNullOrWhiteSpace(configRoot)
            ? ResolveDefaultRoot(Channel)
            : Path.GetFullPath(configRoot);

        ConfigDir = Path.Combine(Root, "config");
        DataDir = Path.Combine(Root, "data");
        LogsDir = Path.Combine(Root, "logs");
        HostSettingsPath = Path.Combine(ConfigDir, "hostsettings.json");
        ElvitiaSettingsPath = Path.Combine(ConfigDir, "elvitia-settings.json");
        PolicyPath = Path.Combine(ConfigDir, "policy.json");
        AdminTokenPath = Path.Combine(ConfigDir, "admin.token");
        EnrollmentPath = Path.Combine(ConfigDir, "node-enrollment.json");
        AgentTokensPath = Path.Combine(ConfigDir, "agent-tokens.json");
        HistoryDbPath = Path.Combine(DataDir, "history.db");
        InstanceLockPath = Path.Combine(Root, "host.lock");
        BrabevexDir = Path.Combine(Root, "brabevex");
        BrabevexEngineDir = Path.Combine(Root, "brabevex-engine");
    }

    /// <summary>Active install channel: <c>dev</c> or <c>prod</c> (name only — use <see cref="Root" /> for storage).</summary>
    public string Channel { get; }

    /// <summary>Absolute config / data / logs root for this host.</summary>
    public string Root { get; }

    public string ConfigDir { get; }
    public string DataDir { get; }
    public string LogsDir { get; }

    public string HostSettingsPath { get; }

    public string ElvitiaSettingsPath { get; }

    public string PolicyPath { get; }
    public string AdminTokenPath { get; }
    public string EnrollmentPath { get; }
    public string AgentTokensPath { get; }
    public string HistoryDbPath { get; }
    public string InstanceLockPath { get; }
    public string BrabevexDir { get; }
    public string BrabevexEngineDir { get; }

    /// <summary>
    /// Compared case-insensitively, though ResolveChannel itself returns the lowercase constants.
    /// </summary>
    public bool IsProduction => string.Equals(Channel, ProdChannel, StringComparison.OrdinalIgnoreCase);

    public static ZaltariaPaths FromEnvironment()
    {
        // When the variable is unset, null is passed and the default per-channel root is used.
        return new ZaltariaPaths(Environment.GetEnvironmentVariable(ConfigRootEnvVar));
    }

    /// <summary>Clears the production channel data and the legacy root-level config, data, logs and lock file.</summary>
    public static void WipeInstalledSettings()
    {
        // On Windows, baseRoot is the parent of the default per-channel root, so the prod folder
        // is removed and the dev folder stays.
        var baseRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALTARIA");

        TryDeleteDir(Path.Combine(baseRoot, ProdChannel));
        foreach (var folder in new[]
                 {
                     "config",
                     "data",
                     "logs"
                 })
        {
            TryDeleteDir(Path.Combine(baseRoot, folder));
        }

        TryDeleteFile(Path.Combine(baseRoot, "host.lock"));
    }

    /// <summary>True when this binary lives under a Squirrel-style install (Update.exe beside it or one folder up).</summary>
    public static bool IsPackagedInstall()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return false;
        }

        var appDir = Path.GetDirectoryName(processPath);
        if (string.IsNullOrWhiteSpace(appDir))
        {
            return false;
        }

        // Checks the binary's folder, then its parent; for example, host.exe in App\current with
        // Update.exe in App counts as packaged.
        if (File.Exists(Path.Combine(appDir, "Update.exe")))
        {
            return true;
        }

        var parent = Directory.GetParent(appDir)?.FullName;
        return !string.IsNullOrWhiteSpace(parent) && File.Exists(Path.Combine(parent, "Update.exe"));
    }

    /// <summary>
    ///     Resolves which install channel owns config/data/logs. Packaged builds use
    ///     <see cref="ProdChannel" /> unless overridden.
    /// </summary>
    public static string ResolveChannel()
    {
        // Precedence: the ZALTARIA_CHANNEL value, then ASPNETCORE_ENVIRONMENT=Development, then
        // packaged-install detection, then dev. Unknown ZALTARIA_CHANNEL values are ignored.
        var env = Environment.GetEnvironmentVariable(ChannelEnvVar);
        // For example, ZALTARIA_CHANNEL=Prod returns prod even when ASPNETCORE_ENVIRONMENT is
        // Development, while a value such as staging falls through to the later checks.
        if (string.Equals(env, DevChannel, StringComparison.OrdinalIgnoreCase))
        {
            return DevChannel;
        }

        if (string.Equals(env, ProdChannel, StringComparison.OrdinalIgnoreCase))
        {
            return ProdChannel;
        }

        var aspnetEnv = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        if (string.Equals(aspnetEnv, "Development", StringComparison.OrdinalIgnoreCase))
        {
            return DevChannel;
        }

        if (IsPackagedInstall())
        {
            return ProdChannel;
        }

        return DevChannel;
    }

    private static string ResolveDefaultRoot(string channel)
    {
        // On Windows and with channel dev, the root is LocalAppData\ZALTARIA\dev.
        if (OperatingSystem.IsWindows())
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "ZALTARIA", channel);
        }

        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "ZALTARIA", channel);
        }

        // On Linux with XDG_CONFIG_HOME unset and channel dev, the root becomes
        // ~/.config/zaltaria/dev.
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
        {
            return Path.Combine(xdg, "zaltaria", channel);
        }

        var fallbackHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(fallbackHome, ".config", "zaltaria", channel);
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Recursive, so the whole tree goes; errors such as a file in use are swallowed
                // and the wipe moves on to the next path.
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // best-effort wipe
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort wipe
        }
    }
}
