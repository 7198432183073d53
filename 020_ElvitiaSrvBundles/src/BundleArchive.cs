using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Elvitia.Srv.Bundles;

/// <summary>
/// A bundle, packed once: the bytes a host streams plus the hash a node must
/// see before it trusts them.
/// </summary>
public sealed record PackedBundle
{
    /// <summary>The content hash, as <see cref="BundleArchive.PackAsync"/> computes it.</summary>
    public required string Hash { get; init; }

    /// <summary>Where the archive was written. Stream it with <see cref="OpenRead"/>.</summary>
    public required string Path { get; init; }

    /// <summary>
    /// Length of the finished archive on disk, read after it was closed.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// Number of files packed; directories are not counted.
    /// </summary>
    public required int FileCount { get; init; }

    /// <summary>
    /// Sum of source file lengths as they were when each file was opened.
    /// </summary>
    public required long UncompressedBytes { get; init; }

    /// <summary>
    /// Opens the archive for sequential, asynchronous reading. The caller owns
    /// the returned stream.
    /// </summary>
    public Stream OpenRead() =>
        new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
}

/// <summary>
/// A bundle whose content doesn't hash to what the host said it would.
/// </summary>
/// <remarks>
/// A mismatch is not a download that needs retrying. The bytes that arrived
/// are not the bytes the host packed, and running them under the advertised
/// hash is the trust failure the check exists to prevent.
/// </remarks>
public sealed class BundleIntegrityException : Exception
{
    public BundleIntegrityException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Packs an extracted bundle into the archive a host streams, and unpacks it on
/// the other side.
/// </summary>
/// <remarks>
/// <para>
/// <b>The hash is taken over files, never over bytes.</b> A zip writes a
/// timestamp per entry and may store metadata the reader never sees, so the same
/// forty files packed twice are not the same forty bytes. Hashing the payload
/// rather than the archive is why a re-pack of an unchanged tree produces a
/// content id that already exists, and why "is this the version already here" is
/// an equality check rather than a download.
/// </para>
/// </remarks>
public static class BundleArchive
{
    /// <summary>
    /// Producing side. Returns where the archive landed and what to advertise as
    /// its size.
    /// </summary>
    /// <remarks>
    /// The walk is sorted by the entry path it was given rather than by however
    /// the filesystem orders directories, so the same content packs to the same
    /// hash wherever it is packed.
    /// </remarks>
    public static async Task<PackedBundle> PackAsync(string directory, string archivePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);

        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException($"There is nothing to deploy at '{directory}'.");
        }

        // The root is a full path so GetRelativePath yields names relative to it rather than to
        // the working directory.
        var root = Path.GetFullPath(directory);
        var entries = EnumerateEntries(root);

        // The archive's folder is created first so FileMode.Create does not fail on a fresh output
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath))!);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long uncompressed = 0;

        var stream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The archive is disposed before this stream, so its central directory is written while
        // the file is still open. The size read below therefore covers the finished archive.
        await using (stream.ConfigureAwait(false))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (fileSystemPath, entryName) in entries)
            {
                // Cancellation is checked between files. Within a file, the token also stops
                // ReadAsync.
                cancellationToken.ThrowIfCancellationRequested();

                // FileShare.Read so other readers of the same file are not locked out.
                var source = new FileStream(fileSystemPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await using var sourceScope = source.ConfigureAwait(false);

                // Length and name are both inputs to where this entry lands, so
                // both go into the hash.
                AppendHeaderToHash(hasher, entryName, source.Length);
                uncompressed += source.Length;

                // In Create mode only one entry stream may be open at a time. Scoping it to this
                // iteration closes it before the next CreateEntry.
                var output = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                await using var outputScope = output.ConfigureAwait(false);
                await CopyHashingAsync(source, output, hasher, budget: null, cancellationToken).ConfigureAwait(false);
            }
        }

        return new PackedBundle
        {
            Hash = Format(hasher.GetHashAndReset()),
            Path = archivePath,
            SizeBytes = new FileInfo(archivePath).Length,
            FileCount = entries.Count,
            UncompressedBytes = uncompressed
        };
    }

    /// <summary>
    /// Copies a bundle entry while hashing it, streaming rather than buffering.
    /// </summary>
    /// <remarks>
    /// A model image can be multiple gigabytes. The hash is incremental and the
    /// copy goes through one pooled buffer, so resident memory is the buffer,
    /// not the image.
    /// </remarks>
    private static async Task<long> CopyHashingAsync(
        Stream source,
        Stream destination,
        IncrementalHash hasher,
        long? budget,
        CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        long total = 0;
        try
        {
            int read;
            // ReadAsync returns zero only at end of stream, which ends the copy.
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;

                // Checked while the bytes are still unwritten, so an entry that
                // blows past what the budget allows is refused before the
                // offending chunk reaches disk.
                if (budget is { } allowed && total > allowed)
                {
                    // When the limit is crossed, the whole chunk is discarded, including the part
                    // that was still under it.
                    throw new BundleIntegrityException(
                        "Bundle expands to more than this node will unpack, whatever its archive claimed. "
                        + "Refusing to extract it.");
                }

                hasher.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // The buffer is returned even when the budget check or cancellation throws, so the
            // pool is never drained.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return total;
    }

    /// <summary>
    /// Consumer side. Unpacks <paramref name="archive"/> into
    /// <paramref name="destination"/>, replacing whatever was there.
    /// </summary>
    /// <param name="expectedHash">
    /// The hash the host advertised. When it is supplied and the content does not
    /// hash to it, nothing is extracted and <see cref="BundleIntegrityException"/>
    /// is thrown — a bundle whose bytes disagree with what was advertised is not
    /// a retry.
    /// </param>
    /// <remarks>
    /// <para>
    /// <b>Extracts into staging and moves it into place only on success,</b> so
    /// a corrupt or hostile archive cannot take the only good copy of a bundle
    /// and leave the name resolvable to nothing.
    /// </para>
    /// <para>
    /// <b>Entry paths are the safety boundary,</b> not the archive's name. Every
    /// entry is resolved against the staging root and refused if it escapes it,
    /// so a crafted "../" does not write outside the bundle.
    /// </para>
    /// </remarks>
    public static async Task ExtractAsync(
        Stream archive,
        string destination,
        string? expectedHash,
        CancellationToken cancellationToken,
        long maxExpandedBytes = DefaultMaxExpandedBytes)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        // A limit of zero or below is rejected; even an empty bundle needs a positive limit.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxExpandedBytes);

        var target = Path.GetFullPath(destination);
        // GetDirectoryName returns null only for a root, which has no parent to stage beside.
        var parent = Path.GetDirectoryName(target) ?? throw new ArgumentException("Destination must not be a filesystem root.", nameof(destination));
        Directory.CreateDirectory(parent);

        // Staging goes beside the destination so the final move is a rename on
        // one volume, and so the name is distinct from the live directory.
        var staging = Path.Combine(parent, $".{Path.GetFileName(target)}.{Guid.NewGuid():n}.staging");
        try
        {
            var hash = await ExtractToStagingAsync(archive, staging, maxExpandedBytes, cancellationToken).ConfigureAwait(false);

            // The comparison ignores case, so uppercase hex matches. The expected value still has
            // to carry the "sha256:" prefix.
            if (expectedHash is not null && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // The staging copy is deleted by the finally below; nothing that
                // arrived under an advertised name is ever left where the runtime
                // could find it.
                throw new BundleIntegrityException(
                    $"Bundle content hashes to {hash}, but {expectedHash} was expected. Not extracting it.");
            }

            // This line is reached only after the hash has matched, or when no hash was supplied.
            ReplaceDirectory(staging, target);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this deletes only a
            // partial or rejected extraction.
            TryDelete(staging);
        }
    }

    /// <summary>
    /// Hashes a directory exactly as <see cref="PackAsync"/> hashes what it packs,
    /// so an already-extracted directory can be compared against an advertised
    /// hash without round-tripping it through an archive first.
    /// </summary>
    public static async Task<string> HashDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A missing directory yields no entries, so it hashes the same as an empty one.
        foreach (var (fileSystemPath, entryName) in EnumerateEntries(Path.GetFullPath(directory)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = new FileStream(fileSystemPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var sourceScope = source.ConfigureAwait(false);
            AppendHeaderToHash(hasher, entryName, source.Length);
            // Stream.Null discards the bytes; only the hash is kept.
            await CopyHashingAsync(source, Stream.Null, hasher, budget: null, cancellationToken).ConfigureAwait(false);
        }
        return Format(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Hashes an already-packed archive's entries the same way <see cref="PackAsync"/> does.
    /// </summary>
    /// <remarks>
    /// Reads every entry's content rather than trusting the archive's own
    /// metadata, so a host can confirm that what it packed and advertised is
    /// what will be extracted.
    /// </remarks>
    public static async Task<string> HashArchiveAsync(Stream archive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        foreach (var entry in Ordered(zip))
        {
            cancellationToken.ThrowIfCancellationRequested();

            AppendHeaderToHash(hasher, Normalize(entry.FullName), entry.Length);

            // Discarded rather than buffered: only the hash is needed.
            var content = entry.Open();
            await using var contentScope = content.ConfigureAwait(false);
            await CopyHashingAsync(content, Stream.Null, hasher, budget: null, cancellationToken).ConfigureAwait(false);
        }

        return Format(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Default ceiling on what any archive is allowed to expand to, across ALL
    /// of its entries: 4 GiB. Exposed so a caller with a larger bundle to move
    /// can raise it deliberately.
    /// </summary>
    public const long DefaultMaxExpandedBytes = 4L * 1024 * 1024 * 1024;

    private static async Task<string> ExtractToStagingAsync(
        Stream archive,
        string staging,
        long maxExpandedBytes,
        CancellationToken cancellationToken)
    {
        // The staging directory is created even when the archive has no entries. An empty bundle
        // still replaces the target with an empty directory.
        Directory.CreateDirectory(staging);
        // The full form here matches what GetFullPath returns in ResolveWithin, so the prefix
        // comparison lines up.
        var root = Path.GetFullPath(staging);

        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Refused before a single byte is written. The declared sizes are
        // trusted for this decision because an archive that understates them
        // is caught again below, during the copy.
        long declared = 0;
        // This sum covers every entry, directories included. It stops at the first entry that
        // crosses the limit.
        foreach (var entry in zip.Entries)
        {
            declared += entry.Length;
            if (declared > maxExpandedBytes)
            {
                throw new BundleIntegrityException(
                    $"Bundle declares {declared:N0} bytes of content, over the "
                    + $"{maxExpandedBytes:N0}-byte limit for a single bundle. Refusing to extract it.");
            }
        }

        long written = 0;
        foreach (var entry in Ordered(zip))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relative = Normalize(entry.FullName);
            var fileSystemPath = ResolveWithin(root, relative);

            // The resolved path is always below the root, so it always has a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(fileSystemPath)!);
            AppendHeaderToHash(hasher, relative, entry.Length);

            var content = entry.Open();
            await using var contentScope = content.ConfigureAwait(false);
            var output = new FileStream(fileSystemPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var outputScope = output.ConfigureAwait(false);

            // `entry.Length` is only what the archive says it contains; the
            // budget enforces what is actually read.
            var budget = maxExpandedBytes - written;
            written += await CopyHashingAsync(content, output, hasher, budget, cancellationToken).ConfigureAwait(false);
        }

        return Format(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Resolves an archive entry name against the staging root and refuses
    /// anything that points outside it.
    /// </summary>
    /// <remarks>
    /// <c>Path.Combine</c> happily produces a path that escapes the root when the
    /// entry name contains <c>..</c> or is absolute, so the check has to be made
    /// on the resolved location rather than on the string the archive supplied
    /// to it.
    /// </remarks>
    private static string ResolveWithin(string root, string relative)
    {
        if (relative.Length == 0)
        {
            throw new BundleIntegrityException("Bundle contains an entry with an empty name.");
        }

        // A colon is refused on every platform, not only where the OS reads it as a drive or
        // stream separator.
        if (Path.IsPathRooted(relative) || relative.Contains(':', StringComparison.Ordinal))
        {
            throw new BundleIntegrityException(
                $"Bundle entry '{relative}' is an absolute path. Refusing to extract it.");
        }

        // GetFullPath collapses ".." segments, so the prefix check below sees where the entry
        // really lands.
        var resolved = Path.GetFullPath(Path.Combine(root, relative));

        // Compared with the separator appended, so "/bundles/model1-evil/" does
        // not match a staging root of ".../model1".
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // The comparison is ordinal because both sides come from the same full-path root.
        if (!resolved.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new BundleIntegrityException(
                $"Bundle entry '{relative}' resolves outside the bundle directory. Refusing to extract it.");
        }

        return resolved;
    }

    /// <summary>
    /// Each entry's name and content length are length-prefixed so (name,content)
    /// pairs cannot be shifted across entries while producing the same hash.
    /// The length is 64-bit because a weight file can exceed what an int holds.
    /// </summary>
    private static void AppendHeaderToHash(IncrementalHash hasher, string relativePath, long contentLength)
    {
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(relativePath);

        Span<byte> header = stackalloc byte[16];
        // This is the name's length in UTF-8 bytes, not in characters. For "a/b.bin" with 100
        // bytes of content, the 16-byte header holds 7, then 100, both little-endian.
        BinaryPrimitives.WriteInt64LittleEndian(header, nameBytes.Length);
        BinaryPrimitives.WriteInt64LittleEndian(header[8..], contentLength);

        hasher.AppendData(header);
        hasher.AppendData(nameBytes);
    }

    /// <summary>
    /// Lists every file under <paramref name="root"/> with its normalized
    /// relative path, sorted ordinally by that path.
    /// </summary>
    private static List<(string FileSystemPath, string EntryName)> EnumerateEntries(string root)
    {
        var entries = new List<(string, string)>();
        if (!Directory.Exists(root))
        {
            // Returning an empty list here lets HashDirectoryAsync treat a missing directory as
            // empty instead of throwing.
            return entries;
        }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            entries.Add((file, Normalize(Path.GetRelativePath(root, file))));
        }

        // Ordinal order on the normalized name matches Ordered, so packing, directory hashing and
        // archive hashing all feed the same entries in the same sequence.
        entries.Sort((a, b) => string.CompareOrdinal(a.Item2, b.Item2));
        return entries;
    }

    private static IEnumerable<ZipArchiveEntry> Ordered(ZipArchive archive) =>
        archive.Entries
            .Where(e => e.FullName.Length > 0 && !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\'))
            .OrderBy(e => Normalize(e.FullName), StringComparer.Ordinal);

    /// <summary>
    /// '&lt;algorithm&gt;:' prefix so a later change of algorithm does not
    /// silently change what a content id means.
    /// </summary>
    private const string HashPrefix = "sha256:";

    /// <summary>
    /// Windows relative paths use backslashes. Converting them makes entry names and sort order
    /// identical on every OS.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/');

    /// <summary>
    /// A 32-byte digest becomes "sha256:" plus 64 lowercase hex characters, 71 characters in all.
    /// </summary>
    private static string Format(byte[] hash) =>
        FormattableString.Invariant($"{HashPrefix}{Convert.ToHexStringLower(hash)}");

    /// <summary>
    /// Moves the completed staging directory into place, renaming the previous
    /// one aside first so it can be restored if the move fails.
    /// </summary>
    private static void ReplaceDirectory(string staging, string target)
    {
        if (Directory.Exists(target))
        {
            var discard = target + ".discard-" + Guid.NewGuid().ToString("n");
            // The live copy is moved aside first, because Directory.Move fails when the
            // destination already exists.
            Directory.Move(target, discard);
            try
            {
                Directory.Move(staging, target);
            }
            catch
            {
                // Put the previous version back rather than leaving the name
                // resolvable to nothing because one move failed.
                Directory.Move(discard, target);
                throw;
            }

            // Removing the old copy is best-effort. A leftover discard directory does not affect
            // the target.
            TryDelete(discard);
            return;
        }

        Directory.Move(staging, target);
    }

    private static void TryDelete(string directory)
    {
        // Failures are swallowed so that cleanup cannot mask the original exception or undo a
        // replacement that succeeded.
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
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
