/*
 * Serves the host's file share: it lists, stats, reads, uploads and deletes files inside areas
 * defined by the current policy. Before touching disk, each of these calls looks up the area,
 * checks that the share is on, checks the area's read, write or delete flag, and maps the relative
 * path through FileAreaGuard.Resolve. An upload takes three calls: WriteBeginAsync creates an
 * empty .part file beside the target, WriteChunkAsync writes into it at given offsets, and
 * WriteCommit checks the size and moves it into place. Completed puts, gets and deletes are
 * recorded in the stats, the log and the history store.
 */
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Config;
using Zaltaria.Core.History;
using Zaltaria.Core.Policy;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Core.Files;

public sealed class FileTransferService
{
    private readonly ZaltariaPaths _paths;
    private readonly IPolicyStore _policy;
    private readonly IHistoryStore _history;
    private readonly FileShareStats _stats;
    private readonly ILogger<FileTransferService> _log;

    public FileTransferService(
        ZaltariaPaths paths,
        IPolicyStore policy,
        IHistoryStore history,
        FileShareStats stats,
        ILogger<FileTransferService> log)
    {
        _paths = paths;
        _policy = policy;
        _history = history;
        _stats = stats;
        _log = log;
    }

    public IReadOnlyList<FileAreaEntry> Areas()
    {
        return FileAreaGuard.EffectiveAreas(_policy.Current, _paths);
    }

    public FileAreaEntry RequireArea(string areaId)
    {
        // Throws not_found when the current policy has no area with this id.
        return FileAreaGuard.Find(_policy.Current, _paths, areaId)
               ?? throw new FileAreaException("not_found", "Unknown file area.");
    }

    public IReadOnlyList<FileListEntry> List(string areaId, string relative)
    {
        var area = RequireArea(areaId);
        // The area is looked up before the share check, so an unknown id reports not_found even
        // when the share is off.
        EnsureOn();
        if (!area.AllowRead)
        {
            throw new FileAreaException("denied", "Read is off for this area.");
        }

        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        if (!Directory.Exists(resolved))
        {
            throw new FileAreaException("not_found", "Folder not found.");
        }

        var list = new List<FileListEntry>();
        foreach (var dir in Directory.EnumerateDirectories(resolved))
        {
            var info = new DirectoryInfo(dir);
            list.Add(new FileListEntry(info.Name, true, 0, info.LastWriteTimeUtc));
        }

        foreach (var file in Directory.EnumerateFiles(resolved))
        {
            var info = new FileInfo(file);
            list.Add(new FileListEntry(info.Name, false, info.Length, info.LastWriteTimeUtc));
        }

        // Folders come first (true sorts before false when descending), then names ignoring case;
        // for example, folder b, then A.txt, then c.txt.
        return list.OrderByDescending(x => x.IsDir).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public (long Size, DateTimeOffset Modified) Stat(string areaId, string relative)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowRead)
        {
            throw new FileAreaException("denied", "Read is off for this area.");
        }

        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        if (Directory.Exists(resolved))
        {
            // A folder reports size 0 and its own last write time, as List does for folders.
            return (0, Directory.GetLastWriteTimeUtc(resolved));
        }

        if (!File.Exists(resolved))
        {
            throw new FileAreaException("not_found", "File not found.");
        }

        var info = new FileInfo(resolved);
        return (info.Length, info.LastWriteTimeUtc);
    }

    public async Task<byte[]> ReadAsync(
        string areaId,
        string relative,
        long offset,
        int length,
        CancellationToken ct)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowRead)
        {
            throw new FileAreaException("denied", "Read is off for this area.");
        }

        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        if (!File.Exists(resolved))
        {
            throw new FileAreaException("not_found", "File not found.");
        }

        // For example, length 0 becomes 1 and 100000 becomes 65536, so one call returns at most 64
        // KiB.
        length = Math.Clamp(length, 1, 64 * 1024);
        await using var fs = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // An offset equal to the file length passes here; the read then returns zero bytes, which
        // also yields an empty array.
        if (offset > fs.Length)
        {
            return [];
        }

        fs.Seek(offset, SeekOrigin.Begin);
        var buf = new byte[length];
        // A single ReadAsync may return fewer bytes than asked, for example near the end of the
        // file, and the result is then trimmed to what was read.
        var read = await fs.ReadAsync(buf.AsMemory(0, length), ct).ConfigureAwait(false);
        if (read == buf.Length)
        {
            return buf;
        }

        return buf.AsSpan(0, read).ToArray();
    }

    public async Task WriteBeginAsync(string areaId, string relative, long size, CancellationToken ct)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowWrite)
        {
            throw new FileAreaException("denied", "Write is off for this area.");
        }

        // size is the declared total; the bytes actually written are checked again in WriteCommit.
        if (size > area.MaxFileBytes)
        {
            throw new FileAreaException("too_large", "File is larger than the area limit.");
        }

        FileAreaGuard.EnsureExtension(area, relative);
        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(resolved)!);
        var partPath = resolved + ".part";
        // FileMode.Create truncates any earlier .part file for this path, so a restarted upload
        // begins empty.
        await using var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await fs.FlushAsync(ct).ConfigureAwait(false);
    }

    public async Task WriteChunkAsync(
        string areaId,
        string relative,
        long offset,
        byte[] bytes,
        CancellationToken ct)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowWrite)
        {
            throw new FileAreaException("denied", "Write is off for this area.");
        }

        if (bytes.Length > 64 * 1024)
        {
            throw new FileAreaException("too_large", "Chunk too large.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // Equivalent to offset + length > limit but cannot overflow; with a limit of 100000 and a
        // 65536-byte chunk, offsets up to 34464 are allowed.
        if (offset > area.MaxFileBytes - bytes.Length)
        {
            throw new FileAreaException("too_large", "File is larger than the area limit.");
        }

        FileAreaGuard.EnsureExtension(area, relative);
        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        var partPath = resolved + ".part";
        // OpenOrCreate keeps the bytes already written, so chunks can be sent in any order after
        // WriteBeginAsync.
        await using var fs = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 64 * 1024,
            useAsync: true);
        fs.Seek(offset, SeekOrigin.Begin);
        await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    public void WriteCommit(string areaId, string relative, string actor, string method, long bytes, double bps)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowWrite)
        {
            throw new FileAreaException("denied", "Write is off for this area.");
        }

        FileAreaGuard.EnsureExtension(area, relative);
        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        var partPath = resolved + ".part";
        if (!File.Exists(partPath))
        {
            throw new FileAreaException("not_found", "Upload was not started.");
        }

        var part = new FileInfo(partPath);
        // Checks the real part size, since chunk offsets are not tied to the size declared at
        // begin; an oversize part is deleted.
        if (part.Length > area.MaxFileBytes)
        {
            File.Delete(partPath);
            throw new FileAreaException("too_large", "File is larger than the area limit.");
        }

        // The existing target is removed first because File.Move without the overwrite flag throws
        // when the destination exists.
        if (File.Exists(resolved))
        {
            File.Delete(resolved);
        }

        File.Move(partPath, resolved);
        Note("file.put", actor, area.Id, relative, bytes, method, bps, "put");
    }

    public void Delete(string areaId, string relative, string actor)
    {
        var area = RequireArea(areaId);
        EnsureOn();
        if (!area.AllowDelete)
        {
            throw new FileAreaException("denied", "Delete is off for this area.");
        }

        var resolved = FileAreaGuard.Resolve(area.Root, relative);
        if (Directory.Exists(resolved))
        {
            // Non-recursive: a folder that is not empty makes Directory.Delete throw, so only
            // empty folders are removed.
            Directory.Delete(resolved, false);
        }
        else if (File.Exists(resolved))
        {
            File.Delete(resolved);
        }
        else
        {
            throw new FileAreaException("not_found", "Not found.");
        }

        // Deletes are recorded with method local and with zero bytes and zero rate.
        Note("file.delete", actor, area.Id, relative, 0, "local", 0, "delete");
    }

    public void NoteGet(string actor, string areaId, string relative, long bytes, string method, double bps)
    {
        // Reads do not record themselves; callers report a finished download here.
        Note("file.get", actor, areaId, relative, bytes, method, bps, "get");
    }

    public void EnsureOn()
    {
        var fs = _policy.Current.FileShare;
        // A policy with no FileShare section counts as on; access is blocked only when Enabled is
        // explicitly false.
        if (fs is not null && !fs.Enabled)
        {
            throw new FileAreaException("denied", "File share is off on the host.");
        }

        // The shared root folder is created on each check, so later path work can assume it
        // exists.
        Directory.CreateDirectory(FileAreaGuard.SharedRoot(_paths));
    }

    private void Note(
        string tool,
        string actor,
        string areaId,
        string relative,
        long bytes,
        string method,
        double bps,
        string direction)
    {
        _stats.Record(method, direction, bytes, bps);
        _log.LogInformation(
            "File {Tool} method={Method} bps={Bps:0} bytes={Bytes} area={Area} path={Path} actor={Actor}",
            tool,
            method,
            bps,
            bytes,
            areaId,
            relative,
            actor);
        // The append task is discarded rather than awaited, so Note returns without waiting for
        // the history store.
        _ = _history.AppendAsync(
            actor,
            actor,
            tool,
            new Dictionary<string, object?>
            {
                ["area"] = areaId,
                ["path"] = relative,
                ["bytes"] = bytes,
                ["method"] = method,
                ["bps"] = (long)bps
            },
            success: true,
            errorCode: null,
            durationMs: 0,
            redactTypedText: false);
    }
}
