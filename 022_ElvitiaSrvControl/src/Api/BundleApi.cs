/*
 * Maps the site bundle endpoints for listing, uploading a raw zip body, reading metadata,
 * downloading the archive, activating and deleting. Each handler checks the caller against the
 * route's site or the bundle's site through ApiHelpers before using storage. The content download
 * also admits the data plane's service account. An upload streams to a file named by a fresh id
 * under the configured bundle directory and is hashed before BundleDeployer records it, and a
 * failed upload deletes its partial file. Deletion refuses an active bundle and removes the store
 * record before the file.
 */
using System.IO;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
namespace Elvitia.Srv.Control.Api;
internal static class BundleApi {
    /// <summary>
    /// This cap is 512 × 1024 × 1024 = 536,870,912 bytes and is checked while ReceiveAsync copies
    /// the body, separately from the request body limit set from options.
    /// </summary>
    private const long MaxUploadBytes = 512L * 1024 * 1024;
    public static void MapBundles(this IEndpointRouteBuilder api) {
        api.MapGet("/sites/{siteId}/bundles", async (HttpContext context, ISrvStore store, string siteId, CancellationToken cancellationToken) => {
            var (_, error) = await ApiHelpers.AuthorizeSiteAsync(context, siteId, Permission.ViewSites, cancellationToken);
            if (error is not null) return error;
            // The route may hold the slug, which the check above accepts; bundles are kept by id.
            var site = await store.Sites.GetAsync(siteId, cancellationToken) ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken);
            // If neither lookup finds the site, the raw route value is used as the site id.
            var bundles = await store.Bundles.ListAsync(site?.Id ?? siteId, cancellationToken);
            return Results.Ok(bundles);
        });
        // Upload takes the raw zip as the body rather than a multipart form.
        api.MapPost("/sites/{siteId}/bundles", async (HttpContext context, ISrvStore store, ControlOptions options, BundleDeployer deployer, string siteId, bool? activate, string? notes, CancellationToken cancellationToken) => {
            // activate and notes are simple optional parameters that bind from the query string.
            var (principal, error) = await ApiHelpers.AuthorizeSiteAsync(context, siteId, Permission.ManageSites, cancellationToken);
            if (error is not null) return error;
            var site = await store.Sites.GetAsync(siteId, cancellationToken) ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", siteId);
            if (site.Workload is ProxyWorkload) return ApiHelpers.Invalid("A proxy site forwards to origins you already run; there is nothing to deploy to it.");
            // The Kestrel limit is sized to what this control plane accepts. The fixed 512 MB cap
            // in ReceiveAsync applies regardless of what MaxBundleBytes is set to.
            var sizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // When the feature is absent or read-only, for example because the body has already
            // started being read, the server's existing limit stays in force.
            if (sizeFeature is not null && !sizeFeature.IsReadOnly) sizeFeature.MaxRequestBodySize = options.MaxBundleBytes;
            // The id names the archive file and is passed to RecordAsync along with the path.
            var id = Guid.NewGuid().ToString("n");
            var path = Path.Combine(options.ResolveBundleDirectory(), id + ".zip");
            long size;
            string hash;
            try {
                (size, hash) = await ReceiveAsync(context.Request.Body, path, cancellationToken);
            } catch (BadHttpRequestException http) when (http.StatusCode == 413) {
                // Kestrel raises a 413 when the body outgrows MaxRequestBodySize partway through
                // the copy, so a partly written file can exist here.
                Delete(path);
                return ApiHelpers.Problem(StatusCodes.Status413PayloadTooLarge, "bundle_too_large",
                    $"The bundle is larger than this control plane accepts ({options.MaxBundleBytes:N0} bytes). Raise Control:MaxBundleBytes to deploy it.");
            } catch (BundleIntegrityException e) {
                // ReceiveAsync throws this for an empty body or for going over the fixed cap, and
                // its message is returned as a 400.
                Delete(path);
                return ApiHelpers.Invalid(e.Message);
            } catch (InvalidDataException) {
                // A body that cannot be read as a zip surfaces as InvalidDataException.
                Delete(path);
                return ApiHelpers.Invalid("The uploaded body is not a readable zip archive.");
            }
            // Both an omitted activate and activate=true lead to activation, and only
            // activate=false records the bundle inactive. principal is non-null here because
            // AuthorizeSiteAsync returned no error.
            var bundle = await deployer.RecordAsync(site, id, path, hash, size, activate is not false, notes, principal!.DisplayName, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "bundle.upload", "site", site.Id, detail: new { bundle = bundle.Id, bundle.Hash, bundle.Version, Activate = activate is not false }, cancellationToken: cancellationToken);
            // The Location header points at the metadata endpoint mapped below.
            return Results.Created("/api/v1/bundles/" + bundle.Id, bundle);
        });
        api.MapGet("/bundles/{id}", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) => {
            var bundle = await store.Bundles.GetAsync(id, cancellationToken);
            if (bundle is null) return ApiHelpers.NotFound("bundle", id);
            // The bundle is looked up before any authorization, so an unknown id answers 404 even
            // to an unauthenticated caller.
            var (_, error) = await ApiHelpers.AuthorizeSiteAsync(context, bundle.SiteId, Permission.ViewSites, cancellationToken);
            return error ?? Results.Ok(bundle);
        });
        // A service account may fetch any bundle's archive; anyone else needs to manage the site
        // the bundle belongs to.
        api.MapGet("/bundles/{id}/content", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) => {
            var bundle = await store.Bundles.GetAsync(id, cancellationToken);
            if (bundle is null) return ApiHelpers.NotFound("bundle", id);
            var resolver = context.RequestServices.GetRequiredService<PrincipalResolver>();
            var principal = await resolver.ResolveAsync(context, cancellationToken);
            if (principal is null) return ApiHelpers.Unauthorized();
            // This path uses only CanForSite, without AuthorizeSiteAsync's site lookup and
            // SiteAccess evaluation.
            if (principal.Kind != PrincipalKind.System && !principal.CanForSite(bundle.SiteId, Permission.ManageSites)) return ApiHelpers.Forbidden(Permission.ManageSites);
            // A 410 tells apart a bundle whose record exists but whose file is gone from an
            // unknown id, which gets a 404.
            if (!File.Exists(bundle.StoragePath)) return ApiHelpers.Problem(StatusCodes.Status410Gone, "bundle_content_missing", $"Bundle {id} is recorded but its archive is missing from storage.");
            return Results.File(bundle.StoragePath, "application/zip", id + ".zip");
        });
        api.MapPost("/bundles/{id}/activate", async (HttpContext context, ISrvStore store, BundleDeployer deployer, string id, CancellationToken cancellationToken) => {
            var bundle = await store.Bundles.GetAsync(id, cancellationToken);
            if (bundle is null) return ApiHelpers.NotFound("bundle", id);
            var (principal, error) = await ApiHelpers.AuthorizeSiteAsync(context, bundle.SiteId, Permission.ManageSites, cancellationToken);
            if (error is not null) return error;
            // The site is looked up by id only, with no slug fallback.
            var site = await store.Sites.GetAsync(bundle.SiteId, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", bundle.SiteId);
            await deployer.ActivateAsync(site, bundle, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal!, "bundle.activate", "site", site.Id, detail: new { bundle = bundle.Id, bundle.Version }, cancellationToken: cancellationToken);
            return Results.Ok(bundle);
        });
        api.MapDelete("/bundles/{id}", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) => {
            var bundle = await store.Bundles.GetAsync(id, cancellationToken);
            if (bundle is null) return ApiHelpers.NotFound("bundle", id);
            var (principal, error) = await ApiHelpers.AuthorizeSiteAsync(context, bundle.SiteId, Permission.ManageSites, cancellationToken);
            if (error is not null) return error;
            // Refuse to delete the serving version.
            if (bundle.IsActive) return ApiHelpers.Conflict("That bundle is currently serving. Activate another one before deleting it.");
            // The record goes first, then the file. Delete swallows IOException, so a file that
            // cannot be removed does not fail a request whose record is already gone.
            await store.Bundles.DeleteAsync(id, cancellationToken);
            Delete(bundle.StoragePath);
            await ApiHelpers.AuditAsync(store, principal!, "bundle.delete", "site", bundle.SiteId, detail: new { bundle = bundle.Id, bundle.Version }, cancellationToken: cancellationToken);
            return Results.NoContent();
        });
    }
    private static async Task<(long Size, string Hash)> ReceiveAsync(Stream body, string path, CancellationToken cancellationToken) {
        // Creating the directory on every upload means a missing bundle directory does not cause
        // the write to fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        long size;
        await using (var file = File.Create(path)) {
            // The body is copied in 81,920-byte chunks.
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0) {
                // The check runs before each write. For example, with 536,870,000 bytes already
                // written, a further 81,920-byte read would pass the cap, so the method throws and
                // writes none of that chunk. The partial file is left for the caller to delete.
                if (file.Position + read > MaxUploadBytes) throw new BundleIntegrityException($"Bundle exceeds the {MaxUploadBytes / 1024 / 1024} MB upload limit.");
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            // After the loop, Position equals the number of bytes written.
            size = file.Position;
        }
        // This check runs after the write stream is disposed, so the file is complete before it is
        // reopened for hashing.
        if (size == 0) throw new BundleIntegrityException("The uploaded bundle is empty.");
        await using var archive = File.OpenRead(path);
        // The hash is computed by rereading the finished file, not during the copy.
        var hash = await BundleArchive.HashArchiveAsync(archive, cancellationToken).ConfigureAwait(false);
        return (size, hash);
    }
    private static void Delete(string path) {
        // Cleanup is best effort: a missing file is skipped and an IOException is ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
