using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// Stages a release of the control plane itself: downloads its archive for this machine's
/// runtime id and unpacks it into <c>&lt;state&gt;/updates/control/&lt;version&gt;/</c>, from where the
/// service install swaps it in on the next restart.
/// </summary>
public sealed class ControlUpdateApplier(UpdateCache cache, UpdateOptions options, ControlOptions control,
    ILogger<ControlUpdateApplier> logger)
{
    public string StagingDirectory(string version) =>
        Path.Combine(control.StateDirectory, "updates", "control", Path.GetFileName(version));

    /// <summary>The staged folder of <paramref name="version"/>, or null when the release carries no control archive.</summary>
    public async Task<string?> StageAsync(string version, CancellationToken cancellationToken)
    {
        var target = StagingDirectory(version);
        if (Directory.Exists(target)) return target;
        var asset = options.ControlAssetNameFor(System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier);
        await using var archive = await cache.OpenAssetAsync(version, asset, cancellationToken).ConfigureAwait(false);
        if (archive is null) return null;
        var partial = target + ".partial";
        if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
        await ZipFile.ExtractToDirectoryAsync(archive, partial, cancellationToken).ConfigureAwait(false);
        Directory.Move(partial, target);
        logger.LogInformation("Staged control plane {Version} in {Path}.", version, target);
        return target;
    }
}
