namespace Elvitia.Inference.Brabevex;

using System;

/// <summary>
/// Settings for keeping a local brain in step with a public snapshot / delta host.
/// </summary>
public sealed class BrabevexPublicBrainOptions
{
    /// <summary>Default base URL of the public host.</summary>
    public const string DefaultWebBaseUrl = "https://brabevex.example";

    /// <summary>Local brain state directory.</summary>
    public string? StateDirectory { get; set; }

    /// <summary>Client key sent as a bearer token to the public host.</summary>
    public string? ZaltariaClientKey { get; set; }

    /// <summary>Merge the public snapshot into the local brain on load.</summary>
    public bool PullPublicSnapshot { get; set; }

    /// <summary>Upload newly learned articles and aliases after each turn.</summary>
    public bool FederatePublicDeltas { get; set; }

    /// <summary>Allow the brain to research unknown topics.</summary>
    public bool AutoResearch { get; set; }

    /// <summary>Base URL of the public host.</summary>
    public string WebBaseUrl { get; set; } = DefaultWebBaseUrl;

    /// <summary>How often the public snapshot should be refreshed.</summary>
    public TimeSpan SnapshotRefresh { get; set; } = TimeSpan.FromMinutes(15);
}
