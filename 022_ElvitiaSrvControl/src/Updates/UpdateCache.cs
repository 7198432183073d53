using System.Security.Cryptography;
using Elvitia.Srv.Abstractions.Control;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// The release the fleet is moving to and its archives, downloaded once from the
/// <see cref="ReleaseSource"/> into <c>&lt;state&gt;/updates/cache/&lt;version&gt;/</c> and served to
/// the data plane from there, with a <c>sha256:</c> hash beside each.
/// </summary>
public sealed class UpdateCache
{
    private readonly ReleaseSource _source;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdateCache> _logger;
    private readonly string _root;
    private readonly SemaphoreSlim _download = new(1, 1);

    public UpdateCache(ReleaseSource source, UpdateOptions options, ControlOptions control, ILogger<UpdateCache> logger)
    {
        _source = source;
        _options = options;
        _logger = logger;
        _root = Path.Combine(control.StateDirectory, "updates", "cache");
    }

    /// <summary>The newest release known, or null before one is found.</summary>
    public AvailableUpdate? Current { get; private set; }

    /// <summary>Records <paramref name="release"/> as current; true when it differs from the previous one.</summary>
    public bool SetCurrent(AvailableRelease release)
    {
        if (Current is not null && string.Equals(Current.Version, release.Version, StringComparison.Ordinal)) return false;
        Current = new AvailableUpdate { Version = release.Version, Assets = release.Assets };
        return true;
    }

    /// <summary>The node archive of <paramref name="version"/> for <paramref name="rid"/>, or null when the source has none.</summary>
    public Task<Stream?> OpenAsync(string version, string rid, CancellationToken cancellationToken) =>
        OpenAssetAsync(version, _options.AssetNameFor(rid), cancellationToken);

    public async Task<Stream?> OpenAssetAsync(string version, string assetName, CancellationToken cancellationToken)
    {
        var path = await EnsureAsync(version, assetName, cancellationToken).ConfigureAwait(false);
        return path is null ? null : File.OpenRead(path);
    }

    /// <summary>The <c>sha256:</c> hash of a cached node archive, or null when it is not cached.</summary>
    public async Task<string?> HashAsync(string version, string rid, CancellationToken cancellationToken)
    {
        var hashFile = PathFor(version, _options.AssetNameFor(rid)) + ".sha256";
        return File.Exists(hashFile) ? (await File.ReadAllTextAsync(hashFile, cancellationToken).ConfigureAwait(false)).Trim() : null;
    }

    private string PathFor(string version, string assetName) =>
        Path.Combine(_root, Path.GetFileName(version), Path.GetFileName(assetName));

    private async Task<string?> EnsureAsync(string version, string assetName, CancellationToken cancellationToken)
    {
        var path = PathFor(version, assetName);
        if (File.Exists(path)) return path;
        await _download.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(path)) return path;
            await using var remote = await _source.OpenAssetAsync(version, assetName, cancellationToken).ConfigureAwait(false);
            if (remote is null) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var partial = path + ".partial";
            await using (var file = File.Create(partial))
            {
                await remote.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
                file.Position = 0;
                var hash = "sha256:" + Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
                await File.WriteAllTextAsync(path + ".sha256", hash, cancellationToken).ConfigureAwait(false);
            }
            File.Move(partial, path, overwrite: true);
            _logger.LogInformation("Cached {Asset} of release {Version}.", assetName, version);
            return path;
        }
        finally
        {
            _download.Release();
        }
    }
}
