namespace Zaltaria.Host.DesktopSpike;

/// <summary>
/// Opt-in flag for the read-only desktop spike.
/// Bound under "Zaltaria:EnableDesktopSpike".
/// </summary>
public sealed class DesktopSpikeOptions
{
    public const string Section = "Zaltaria";

    /// <summary>
    /// False unless configured, so every spike route stays off by default.
    /// </summary>
    public bool EnableDesktopSpike { get; set; }
}
