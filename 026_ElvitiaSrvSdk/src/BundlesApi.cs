/*
 * Wraps a SrvClient to reach the bundle endpoints. Listing, fetching, activating and deleting pass
 * straight to the client's GET, POST and DELETE helpers, with each id or site id escaped into the
 * path and the JSON mapped through SrvJsonContext type info. The three upload methods all post to
 * the same site bundles URL with an activate and notes query. UploadZipAsync streams the caller's
 * archive, DeployAsync first packs a directory into a temporary zip, and UploadAlnoVioPackageAsync
 * writes one stream into a staging directory as a single file and packs that. Temporary files are
 * removed in finally blocks that swallow cleanup errors.
 */
using System.Net.Http;

using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Bundles;
using Elvitia.Srv;

namespace Elvitia.Srv.Sdk;

/// <summary>Accessor for the bundle endpoints.</summary>
public readonly struct BundlesApi
{
    /// <summary>
    /// The only state. Copies of this struct share one client, and a default instance holds null
    /// here, so its calls would throw.
    /// </summary>
    private readonly SrvClient _client;

    public BundlesApi(SrvClient client) => _client = client;

    /// <summary>Lists the site's bundles.</summary>
    public Task<IReadOnlyList<DeploymentBundle>> ListAsync(
        string siteId, CancellationToken cancellationToken = default) =>
        _client.GetAsync<IReadOnlyList<DeploymentBundle>>(
            $"api/v1/sites/{Uri.EscapeDataString(siteId)}/bundles",
            SrvJsonContext.Default.IReadOnlyListDeploymentBundle, cancellationToken);

    /// <summary>Gets one bundle's descriptor by id.</summary>
    public Task<DeploymentBundle> GetAsync(string id, CancellationToken cancellationToken = default) =>
        _client.GetAsync<DeploymentBundle>(
            $"api/v1/bundles/{Uri.EscapeDataString(id)}",
            SrvJsonContext.Default.DeploymentBundle, cancellationToken);

    /// <summary>
    /// Uploads a pre-packed bundle archive to a site, optionally activating it. The caller owns the
    /// stream. To package and upload a local directory in one step, use <see cref="DeployAsync"/>.
    /// </summary>
    public async Task<DeploymentBundle> UploadZipAsync(
        string siteId, Stream zip, bool activate = true, string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // Writes the flag as lowercase text because bool.ToString would give "True" or "False".
        var query = SrvClient.Query(("activate", activate ? "true" : "false"), ("notes", notes));
        return await _client.UploadAsync<DeploymentBundle>(
            $"api/v1/sites/{Uri.EscapeDataString(siteId)}/bundles{query}", zip,
            SrvJsonContext.Default.DeploymentBundle, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Packages a local site directory and uploads it to the site, optionally activating it.
    /// </summary>
    public async Task<DeploymentBundle> DeployAsync(
        string siteId, string path, bool activate = true, string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var query = SrvClient.Query(("activate", activate ? "true" : "false"), ("notes", notes));
        // The "n" format is 32 hex digits with no hyphens, so each call gets its own file name and
        // parallel deploys do not collide.
        var archive = Path.Combine(Path.GetTempPath(), $"srv-deploy-{Guid.NewGuid():n}.zip");
        try
        {
            var stream = (await BundleArchive.PackAsync(path, archive, cancellationToken)
                .ConfigureAwait(false)).OpenRead();
            // Disposing the stream inside the try block closes the archive before the finally
            // block tries to delete it.
            await using (stream.ConfigureAwait(false))
            {
                return await _client.UploadAsync<DeploymentBundle>(
                    $"api/v1/sites/{Uri.EscapeDataString(siteId)}/bundles{query}", stream,
                    SrvJsonContext.Default.DeploymentBundle, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            TryDelete(archive);
        }
    }

    /// <summary>Activates a bundle on the site.</summary>
    public Task<DeploymentBundle> ActivateAsync(
        string id, CancellationToken cancellationToken = default) =>
        _client.PostEmptyAsync<DeploymentBundle>(
            $"api/v1/bundles/{Uri.EscapeDataString(id)}/activate",
            SrvJsonContext.Default.DeploymentBundle, cancellationToken);

    /// <summary>
    /// Packages a Elvitia engine database or token file into a bundle and uploads it to the site,
    /// optionally activating it.
    /// </summary>
    public async Task<DeploymentBundle> UploadAlnoVioPackageAsync(
        string siteId, Stream content, string role, string? fileName = null,
        bool activate = true, CancellationToken cancellationToken = default)
    {
        // Only content is checked here. A null role compares unequal to "tokens", so it is
        // packaged as a database.
        ArgumentNullException.ThrowIfNull(content);

        // role "tokens" is the token store; anything else is treated as the database.
        var tokens = string.Equals(role, "tokens", StringComparison.OrdinalIgnoreCase);
        var innerName = tokens ? "tokens.txt" : "data.ddb";
        var notes = tokens ? "tokens" : "database";

        // One id names both the staging directory and the archive, and the archive sits beside the
        // directory in the temp folder rather than inside what gets packed.
        var id = Guid.NewGuid().ToString("n");
        var stagingDir = Path.Combine(Path.GetTempPath(), "srv-dbpkg-" + id);
        var archive = Path.Combine(Path.GetTempPath(), "srv-dbpkg-" + id + ".zip");

        try
        {
            Directory.CreateDirectory(stagingDir);
            var innerPath = Path.Combine(stagingDir, innerName);
            // The file stream is closed at the end of this block, so the copied bytes are complete
            // on disk before the directory is packed.
            await using (var fs = File.Create(innerPath))
            {
                await content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
            }

            var packed = await BundleArchive.PackAsync(stagingDir, archive, cancellationToken)
                .ConfigureAwait(false);

            var query = SrvClient.Query(
                ("activate", activate ? "true" : "false"), ("notes", notes));
            // Because it is declared with a using statement, the stream is disposed when the try
            // block ends, before the finally block deletes the archive.
            await using var read = packed.OpenRead();
            return await _client.UploadAsync<DeploymentBundle>(
                $"api/v1/sites/{Uri.EscapeDataString(siteId)}/bundles{query}", read,
                SrvJsonContext.Default.DeploymentBundle, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            TryDelete(archive);
            // Any failure removing the staging directory is ignored, so cleanup cannot replace the
            // upload's result or exception.
            try { if (Directory.Exists(stagingDir)) { Directory.Delete(stagingDir, recursive: true); } }
            catch { }
        }
    }

    /// <summary>Deletes a bundle.</summary>
    public Task DeleteAsync(string id, CancellationToken cancellationToken = default) =>
        _client.SendNoContentAsync(
            HttpMethod.Delete, $"api/v1/bundles/{Uri.EscapeDataString(id)}", cancellationToken);

    /// <summary>
    /// Removes the file on a best-effort basis. Only IO and access errors are swallowed, so other
    /// exceptions still surface from the finally block.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
