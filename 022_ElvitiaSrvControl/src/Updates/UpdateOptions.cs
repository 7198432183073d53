namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// Where releases come from, bound from the <c>Updates</c> section. Unconfigured by default: with
/// no <see cref="Server"/> and <see cref="Repository"/> no release is ever looked up.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>The release server (a FenbeTix instance).</summary>
    public Uri? Server { get; set; }

    /// <summary>The <c>owner/name</c> repository releases are published in.</summary>
    public string? Repository { get; set; }

    /// <summary>Bearer token for a private repository.</summary>
    public string? Token { get; set; }

    /// <summary>Turns the periodic check off without forgetting the source.</summary>
    public bool Enabled { get; set; } = true;

    public bool IncludePrereleases { get; set; }

    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>The public asset that names the current version.</summary>
    public string VersionAssetName { get; set; } = "version.txt";

    public bool IsConfigured => Server is not null && !string.IsNullOrWhiteSpace(Repository);

    /// <summary>The node host (<c>srvd</c>) archive for a runtime id.</summary>
    public string AssetNameFor(string rid) => $"srvd-{rid}.zip";

    /// <summary>The control plane (<c>srvd-control</c>) archive for a runtime id.</summary>
    public string ControlAssetNameFor(string rid) => $"srvd-control-{rid}.zip";
}
