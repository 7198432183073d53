using Microsoft.Extensions.Configuration;

namespace Elvitia.Srv.Control;

/// <summary>
/// The control plane's settings, bound from the <c>Control</c> configuration section
/// (environment prefix <c>SRV_CONTROL_</c>; <c>--state</c> maps to <see cref="StateDirectory"/>).
/// </summary>
public sealed class ControlOptions
{
    /// <summary>Where the store, tokens, bundles and keys live.</summary>
    public string StateDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElvitiaSrv", "control");

    /// <summary>Bundle archive folder; under <see cref="StateDirectory"/> when unset.</summary>
    public string? BundleDirectory { get; set; }

    /// <summary>The store provider named in the startup log: <c>alnovio</c> (default) or <c>sqlite</c>.</summary>
    public string Provider { get; set; } = "alnovio";

    /// <summary>The SQLite database file; under <see cref="StateDirectory"/> when unset.</summary>
    public string? DatabasePath { get; set; }

    /// <summary>The address nodes and the lead reach this control plane on.</summary>
    public string? PublicUrl { get; set; }

    /// <summary>Largest bundle upload accepted, in bytes (512 MiB).</summary>
    public long MaxBundleBytes { get; set; } = 512L * 1024 * 1024;

    /// <summary>Proxies whose forwarding headers are believed (addresses or CIDR networks).</summary>
    public List<string> TrustedProxies { get; set; } = [];

    /// <summary><c>always</c> marks the session cookies <c>Secure</c> even on plain HTTP.</summary>
    public string? AuthCookieSecure { get; set; }

    /// <summary>HSTS max-age sent on HTTPS responses; 0 sends none.</summary>
    public int HstsMaxAgeSeconds { get; set; }

    /// <summary>Development sign-in: tokenless requests act as <see cref="DevelopmentEmail"/>.</summary>
    public bool DevelopmentAuth { get; set; }

    public string DevelopmentEmail { get; set; } = "dev@localhost";

    /// <summary>The app id sign-ins are issued for.</summary>
    public string? FenvinorAppId { get; set; }

    /// <summary>The app secret sent with code validation, when configured.</summary>
    public string? FenvinorAppSecret { get; set; }

    /// <summary>Turns rejection of sign-ins issued for another app on.</summary>
    public bool EnforceIssuingApp { get; set; }

    /// <summary>How long minute analytics buckets are kept.</summary>
    public TimeSpan MinuteRetention { get; set; } = TimeSpan.FromDays(2);

    /// <summary>How long log lines are kept.</summary>
    public TimeSpan LogRetention { get; set; } = TimeSpan.FromDays(14);

    public string ResolveBundleDirectory() =>
        string.IsNullOrWhiteSpace(BundleDirectory) ? Path.Combine(StateDirectory, "bundles") : BundleDirectory;

    public string ResolveAlnoVioDirectory() => Path.Combine(StateDirectory, "alnovio");

    public string ResolveDatabasePath() =>
        string.IsNullOrWhiteSpace(DatabasePath) ? Path.Combine(StateDirectory, "srv.db") : DatabasePath;

    public string ResolveProtectionKeyPath() => Path.Combine(StateDirectory, "protection.key");

    /// <summary>The configured public URL without a trailing slash, else this machine on port 7001.</summary>
    public string ResolvePublicUrl() =>
        string.IsNullOrWhiteSpace(PublicUrl)
            ? $"http://{Environment.MachineName.ToLowerInvariant()}:7001"
            : PublicUrl.Trim().TrimEnd('/');

    /// <summary><c>Control:FenvinorAppId</c>, else the SDK's <c>Elvitia:AppId</c>, else <paramref name="fallback"/>.</summary>
    public static string? ResolveFenvinorAppId(IConfiguration configuration, string? fallback)
    {
        foreach (var key in new[] { "Control:FenvinorAppId", "Elvitia:AppId" })
        {
            var value = configuration[key];
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return fallback;
    }
}
