using System.Globalization;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Admin.Components.Shared;

/// <summary>How the pages show times, sizes, counts and states.</summary>
public static class Format
{
    /// <summary>"just now", "5 min ago", "3 h ago", "2 d ago"; "—" for never.</summary>
    public static string Ago(DateTimeOffset? when)
    {
        if (when is not { } at || at == default)
        {
            return "—";
        }

        var age = DateTimeOffset.UtcNow - at;
        return age.TotalSeconds < 60 ? "just now"
            : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes} min ago"
            : age.TotalHours < 48 ? $"{(int)age.TotalHours} h ago"
            : $"{(int)age.TotalDays} d ago";
    }

    /// <summary>UTC date and time to the minute; "—" for never.</summary>
    public static string Stamp(DateTimeOffset? when) =>
        when is { } at && at != default ? at.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "—";

    /// <summary>Binary units: "512 B", "1.5 KiB", "3.2 GiB".</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>Grouped thousands below ten thousand, then "12.3k", "4.5M".</summary>
    public static string Count(long count) =>
        count >= 1_000_000 ? (count / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M"
        : count >= 10_000 ? (count / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "k"
        : count.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>A latency held in microseconds: "850 µs", "12.4 ms", "1.2 s".</summary>
    public static string Micros(double micros) =>
        micros < 1_000 ? micros.ToString("0", CultureInfo.InvariantCulture) + " µs"
        : micros < 1_000_000 ? (micros / 1_000).ToString("0.#", CultureInfo.InvariantCulture) + " ms"
        : (micros / 1_000_000).ToString("0.##", CultureInfo.InvariantCulture) + " s";

    /// <summary>Time left until <paramref name="notAfter"/>: "in 40 d", "in 5 h", or "expired".</summary>
    public static string Remaining(DateTimeOffset notAfter)
    {
        var left = notAfter - DateTimeOffset.UtcNow;
        return left <= TimeSpan.Zero ? "expired"
            : left.TotalDays >= 2 ? $"in {(int)left.TotalDays} d"
            : $"in {(int)Math.Max(1, left.TotalHours)} h";
    }

    /// <summary>Badge class for a certificate's expiry: bad when expired, warn inside 14 days.</summary>
    public static string ExpiryBadge(DateTimeOffset notAfter)
    {
        var left = notAfter - DateTimeOffset.UtcNow;
        return left <= TimeSpan.Zero ? "bad" : left < TimeSpan.FromDays(14) ? "warn" : "ok";
    }

    /// <summary>Badge class for a site's desired state.</summary>
    public static string SiteBadge(SiteState state) => state switch
    {
        SiteState.Running => "ok",
        SiteState.Degraded or SiteState.Error or SiteState.TlsFailed => "bad",
        SiteState.Stopped => "",
        _ => "warn",
    };

    /// <summary>Badge class for a node's health.</summary>
    public static string NodeBadge(NodeHealth health) => health switch
    {
        NodeHealth.Ready => "ok",
        NodeHealth.Unhealthy => "bad",
        NodeHealth.Departed => "",
        _ => "warn",
    };
}
