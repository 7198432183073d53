using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlnoVio.Server.Update;

/// <summary>One channel's release.json: the version and one package per RID.</summary>
public sealed partial class ReleaseManifest
{
    public string Version { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public List<ReleaseAsset> Assets { get; init; } = new();

    /// <summary>Parses a manifest and demands every field of every asset.</summary>
    public static ReleaseManifest Parse(byte[] json)
    {
        ReleaseManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.ReleaseManifest);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"update feed manifest is not valid JSON: {ex.Message}");
        }
        if (manifest is null)
            throw new InvalidOperationException("update feed manifest is empty");
        foreach (var asset in manifest.Assets ?? throw new InvalidOperationException("update feed manifest has no assets"))
            DemandFields(manifest.Version, asset.Rid, asset.Sha256);
        return manifest;
    }

    /// <summary>A version usable as a release tag, a RID, and a SHA-256 of 64 hex digits.</summary>
    public static void DemandFields(string? version, string? rid, string? sha256)
    {
        if (version is null || !TagRegex().IsMatch(version))
            throw new InvalidOperationException($"release version '{version}' is not a release tag");
        if (string.IsNullOrWhiteSpace(rid))
            throw new InvalidOperationException("release asset has no rid");
        if (sha256 is null || !Sha256Regex().IsMatch(sha256))
            throw new InvalidOperationException($"release asset {rid} has no SHA-256 of 64 hex digits");
    }

    [GeneratedRegex("^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex TagRegex();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();
}

/// <summary>One RID's package in a <see cref="ReleaseManifest"/>.</summary>
public sealed class ReleaseAsset
{
    public string Rid { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
}
