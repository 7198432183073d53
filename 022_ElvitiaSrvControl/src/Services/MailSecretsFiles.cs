using System.IO.Compression;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Names of the files held in the mail-secrets package.
/// </summary>
internal static class MailSecretsFiles
{
    public const string DkimPem = "dkim.pem";
    public const string SmtpPfx = "smtp.pfx";
    public const string SsoPem = "sso.pem";

    /// <summary>
    /// Extracts only the known mail-secret entries from <paramref name="archivePath"/> into
    /// <paramref name="destination"/>, skipping any path that does not map to a known name.
    /// </summary>
    public static void ExtractKnown(string archivePath, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        Directory.CreateDirectory(destination);
        using var zip = ZipFile.OpenRead(archivePath);
        // Only these three names are extracted, and any other entry is ignored. A name missing
        // from the archive is skipped, leaving any existing file at the destination untouched.
        foreach (var name in new[] { DkimPem, SmtpPfx, SsoPem })
        {
            var entry = Find(zip, name);
            entry?.ExtractToFile(Path.Combine(destination, name), overwrite: true);
        }
    }

    /// <summary>
    /// Reads a single entry from the archive as text, or null when it is absent.
    /// </summary>
    public static string? ReadEntry(string archivePath, string name)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        var entry = Find(zip, name);
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static ZipArchiveEntry? Find(ZipArchive zip, string name)
    {
        foreach (var entry in zip.Entries)
        {
            // Matching is case-insensitive on either the file name or the full path, so a nested
            // "x/dkim.pem" also matches. The first match in entry order wins.
            if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.FullName, name, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }
}
