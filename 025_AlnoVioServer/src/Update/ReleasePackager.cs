using System.IO.Compression;

namespace AlnoVio.Server.Update;

/// <summary>
/// Builds the release server's build outputs: packs a build's per-RID
/// publish directories into the update zips the server serves, plus the
/// per-channel manifest (<see cref="ReleaseManifest"/>).
/// </summary>
public static class ReleasePackager
{
    /// <summary>
    /// Packs one publish directory into a flat update zip whose single
    /// <c>ddb.version</c> entry holds <paramref name="version"/>, returning
    /// the asset entry for the manifest: the served url and the zip's
    /// SHA-256. <paramref name="url"/> must live under
    /// <paramref name="version"/>'s release tag.
    /// </summary>
    public static ReleaseAsset Pack(
        string publishDirectory,
        string version,
        string rid,
        string url,
        string outputZip)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publishDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputZip);

        ReleaseManifest.DemandFields(version, rid, new string('0', 64));
        UpdateSource.Demand(url, false, "package url");
        // Ordinal match, so the url's release tag must equal version exactly, case included.
        if (!string.Equals(UpdateSource.ReleaseTag(url), version, StringComparison.Ordinal))
            throw new InvalidOperationException($"package url must be under release tag {version}");

        // Reached only once every argument check has passed, so a rejected argument leaves an
        // existing outputZip untouched.
        if (File.Exists(outputZip))
            File.Delete(outputZip);

        // Any ddb.version in the publish directory is replaced by one holding
        // this call's version.
        using (var zip = System.IO.Compression.ZipFile.Open(outputZip, System.IO.Compression.ZipArchiveMode.Create))
        {
            var root = Path.GetFullPath(publishDirectory);
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Zip entry names use '/', so a Windows path such as bin\x.dll becomes bin/x.dll.
                var entry = Path.GetRelativePath(root, file).Replace('\\', '/');
                // Matches only a root-level file; a nested sub/ddb.version keeps its path and is
                // packed as is.
                if (string.Equals(entry, "ddb.version", StringComparison.OrdinalIgnoreCase))
                    continue;
                zip.CreateEntryFromFile(file, entry, System.IO.Compression.CompressionLevel.Optimal);
            }
            var marker = zip.CreateEntry("ddb.version");
            // Disposed at the end of the enclosing block, before the archive, so the marker entry
            // is complete when the zip is finalised.
            using var markerStream = marker.Open();
            markerStream.Write(System.Text.Encoding.UTF8.GetBytes(version + "\n"));
        }

        string hash;
        // Read after the archive is closed, so the hash covers the finished file.
        using (var zipStream = File.OpenRead(outputZip))
            hash = PackageHash.ToHex(PackageHash.HashStream(zipStream));

        return new ReleaseAsset { Rid = rid, Url = url, Sha256 = hash };
    }

    /// <summary>Serializes a channel manifest (what release.json holds).</summary>
    public static string ManifestJson(string version, string channel, IEnumerable<ReleaseAsset> assets) =>
        System.Text.Json.JsonSerializer.Serialize(
            new ReleaseManifest { Version = version, Channel = channel, Assets = assets.ToList() },
            UpdateJsonContext.Default.ReleaseManifest);
}
