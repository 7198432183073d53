using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace AlnoVio.Storage;

/// <summary>
/// <see cref="IStorageDevice"/> backed by a regular file on the host file system.
/// </summary>
/// <remarks>
/// <para>
/// Reads and writes use <see cref="RandomAccess"/>, which takes an explicit offset and so never
/// touches the handle's file position — the same device can be hammered by parallel page-fetch
/// worker threads (C00) without readers and writers trampling each other. The handle is opened for
/// random access (<see cref="FileOptions.RandomAccess"/>) and, when opened writable on Windows,
/// marked sparse so a freshly-initialised volume does not allocate its whole length up front;
/// extension still grows the file zero-filled to the new length on the filesystems a Elvitia Db
/// volume realistically runs on (NTFS, exFAT, ext4, APFS, Btrfs, XFS, F2FS).
/// </para>
/// <para>
/// <see cref="StorageCapabilities.PowerSafeFlush"/> (the flush *outlives power loss*) is advertised
/// everywhere except macOS, Mac Catalyst and iOS. There <c>fsync</c> is not a power-loss barrier —
/// APFS acknowledges it without committing to stable storage; only <c>F_FULLFSYNC</c> issues the
/// device barrier [scope.°18] — so the bit is deliberately left clear there, steering the commit path
/// to the redundant journal (C05) on those platforms, and the optional full barrier is layered above
/// this device (C10). Pass <paramref name="sectorSize"/> to <see cref="Open"/> to report the drive's
/// sector geometry; it defaults to 4096 bytes.
/// </para>
/// <para>
/// Host I/O exceptions are translated to the device taxonomy (<see cref="StorageFaultKind"/>):
/// disk-full becomes <see cref="StorageFaultKind.OutOfSpace"/>, permission becomes
/// <see cref="StorageFaultKind.AccessDenied"/>, a missing file or a reach past the device end becomes
/// <see cref="StorageFaultKind.OutOfRange"/>, and anything else becomes
/// <see cref="StorageFaultKind.DeviceError"/>.
/// </para>
/// </remarks>
public sealed class FileStorageDevice : ISyncStorageDevice
{
    /// <summary>
    /// One handle serves every caller at once. All I/O goes through RandomAccess with an explicit
    /// offset, so no shared file position has to be guarded.
    /// </summary>
    private readonly SafeFileHandle _handle;
    private readonly bool _readOnly;
    private bool _disposed;

    /// <summary>
    /// Only Open calls this. The handle is already open, and its access already matches readOnly.
    /// </summary>
    private FileStorageDevice(SafeFileHandle handle, string path, bool readOnly, int sectorSize)
    {
        _handle = handle;
        _readOnly = readOnly;
        Path = path;
        var fileName = System.IO.Path.GetFileName(path);
        // GetFileName returns an empty string for a path that ends in a separator. In that case
        // the whole path becomes the name, so fault messages still name something.
        Name = fileName is { Length: > 0 } ? fileName : path;
        SectorSize = sectorSize;
    }

    /// <summary>The absolute path of the file this device adapts.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public int SectorSize { get; }

    /// <inheritdoc />
    public StorageCapabilities Capabilities => DetectCapabilities(_readOnly);

    /// <summary>
    /// Opens the file at <paramref name="path"/>.
    /// </summary>
    /// <param name="path">The host file path; resolved to an absolute path.</param>
    /// <param name="mode">How the open treats an existing or missing volume.</param>
    /// <param name="sectorSize">The device sector size reported to callers.</param>
    /// <param name="preallocationSize">
    /// Bytes to reserve at creation time so data layout is contiguous (ignored unless the file is
    /// created).
    /// </param>
    /// <exception cref="StorageDeviceException">The file could not be opened (the message carries detail).</exception>
    public static FileStorageDevice Open(string path, StorageOpenMode mode = StorageOpenMode.OpenOrCreate,
        int sectorSize = 4_096, long preallocationSize = 0)
    {
        // Arguments are checked before any I/O, so bad input surfaces as an ArgumentException and
        // never as a StorageDeviceException.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);
        ArgumentOutOfRangeException.ThrowIfNegative(preallocationSize);

        // A relative path is bound to the current directory once, here. Path and every later
        // message use this resolved form.
        var fullPath = System.IO.Path.GetFullPath(path);
        var readOnly = mode == StorageOpenMode.ReadOnly;
        // ReadOnly maps to FileMode.Open, so a read-only open never creates a file. An undefined
        // mode value throws before the file is touched.
        var fileMode = mode switch
        {
            StorageOpenMode.OpenExisting or StorageOpenMode.ReadOnly => FileMode.Open,
            StorageOpenMode.OpenOrCreate => FileMode.OpenOrCreate,
            StorageOpenMode.CreateNew => FileMode.CreateNew,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        var access = readOnly ? FileAccess.Read : FileAccess.ReadWrite;

        try
        {
            // FileShare.ReadWrite lets other handles, including other devices, open the same file
            // concurrently. The preallocation size only takes effect when this call creates the
            // file.
            var handle = File.OpenHandle(fullPath, fileMode, access, FileShare.ReadWrite,
                FileOptions.RandomAccess, fileMode == FileMode.Open ? 0 : preallocationSize);

            // Only a writable handle is marked sparse. A read-only open leaves the file as it is.
            if (!readOnly)
            {
                MarkSparse(handle);
            }

            return new FileStorageDevice(handle, fullPath, readOnly, sectorSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only host I/O and permission errors are translated. Any other exception from the
            // open propagates unchanged.
            throw Translate(ex, System.IO.Path.GetFileName(fullPath), $"could not open '{fullPath}'");
        }
    }

    /// <summary>
    /// Asynchronously gets the device length.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task returning the length in bytes.</returns>
    /// <exception cref="StorageDeviceException">The length could not be determined.</exception>
    public ValueTask<long> GetLengthAsync(CancellationToken cancellationToken = default)
    {
        // The work is synchronous. The token is checked once before the call and is not observed
        // during it.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(GetLength());
    }

    /// <inheritdoc />
    public long Length => GetLength();

    /// <inheritdoc />
    public long GetLength()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            return RandomAccess.GetLength(_handle);
        }
        catch (IOException ex)
        {
            throw Translate(ex, Name, "could not determine the file length");
        }
    }

    /// <summary>
    /// Asynchronously sets the device length, truncating or zero-extending as needed.
    /// </summary>
    /// <param name="length">The new length in bytes.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that completes once the length has been set.</returns>
    /// <exception cref="StorageDeviceException">The device is read-only or the length could not be set.</exception>
    public ValueTask SetLengthAsync(long length, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SetLength(length);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public void SetLength(long length)
    {
        // Checks run in a fixed order: negative length, then disposal, then read-only.
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ThrowIfReadOnly();
        try
        {
            // Growing the file zero-fills the new tail. Shrinking discards everything past the new
            // length.
            RandomAccess.SetLength(_handle, length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Translate(ex, Name, $"could not set the file length to {length}");
        }
    }

    /// <summary>
    /// Asynchronously fills <paramref name="destination"/> from <paramref name="offset"/>; a read
    /// that reaches past the device end surfaces as a fault rather than a partial or zero-filled
    /// result.
    /// </summary>
    /// <param name="offset">The absolute byte offset to read from.</param>
    /// <param name="destination">The buffer to fill; its length is the number of bytes read.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that completes once <paramref name="destination"/> has been filled.</returns>
    /// <exception cref="StorageDeviceException">The read could not be satisfied in full.</exception>
    public ValueTask ReadExactAsync(long offset, Memory<byte> destination,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ReadExact(offset, destination.Span);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public void ReadExact(long offset, Span<byte> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty destination returns before any I/O, even at an offset past the end.
        if (destination.IsEmpty)
        {
            return;
        }
        var total = 0;
        while (total < destination.Length)
        {
            int n;
            try
            {
                // A single read may return fewer bytes than asked, so the slice and the offset
                // advance together. For example, with 8192 bytes requested and 4096 returned, the
                // next read fills destination[4096..] from offset + 4096.
                n = RandomAccess.Read(_handle, destination[total..], offset + total);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw Translate(ex, Name, $"read of {destination.Length} bytes at offset {offset} failed");
            }
            // Zero bytes means end of file. Whatever was read so far is left in destination, but
            // the call faults with OutOfRange.
            if (n == 0)
            {
                throw new StorageDeviceException(StorageFaultKind.OutOfRange, Name,
                    $"read of {destination.Length} bytes at offset {offset} extends past the device length {GetLength()} (got {total})");
            }
            total += n;
        }
    }

    /// <summary>
    /// Asynchronously writes <paramref name="source"/> at <paramref name="offset"/>.
    /// </summary>
    /// <param name="offset">The absolute byte offset to write at.</param>
    /// <param name="source">The bytes to write; an empty span is a valid no-op.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that completes once the write has been issued (not flushed).</returns>
    /// <exception cref="StorageDeviceException">The device is read-only or the write failed.</exception>
    public ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> source,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Write(offset, source.Span);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public void Write(long offset, ReadOnlySpan<byte> source)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ThrowIfReadOnly();
        try
        {
            // A write past the current end extends the file.
            RandomAccess.Write(_handle, source, offset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Translate(ex, Name, $"write of {source.Length} bytes at offset {offset} failed");
        }
    }

    /// <summary>
    /// Asynchronously writes <paramref name="sources"/> back-to-back as one storage request — the
    /// cache's cheap path for flushing a run of contiguous dirty pages (I34).
    /// </summary>
    /// <param name="offset">The absolute byte offset of the first buffer.</param>
    /// <param name="sources">The buffers, written in order.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that completes once the write has been issued (not flushed).</returns>
    /// <exception cref="StorageDeviceException">The device is read-only or the write failed.</exception>
    public ValueTask WriteGatherAsync(long offset, IReadOnlyList<ReadOnlyMemory<byte>> sources,
        CancellationToken cancellationToken = default)
    {
        // Validation and the read-only check run even when the list is empty, so a read-only
        // device faults on an empty gather too.
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ThrowIfReadOnly();

        if (sources.Count == 0)
        {
            return ValueTask.CompletedTask;
        }

        try
        {
            // Buffers land back-to-back. Two 4096-byte pages at offset 8192 occupy 8192 to 12287
            // and 12288 to 16383.
            RandomAccess.Write(_handle, sources, offset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Translate(ex, Name, $"gathered write of {sources.Count} buffer(s) at offset {offset} failed");
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Asynchronously forces all previously-written bytes to durable storage.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that completes once the data has been flushed.</returns>
    /// <exception cref="StorageDeviceException">The flush failed.</exception>
    public ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Flush();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The disposal check still runs first, so flushing a disposed read-only device throws.
        if (_readOnly)
        {
            // Nothing was written; flushing a read-only handle is a no-op by contract.
            return;
        }
        try
        {
            RandomAccess.FlushToDisk(_handle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Translate(ex, Name, "flush to disk failed");
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // A second dispose is a no-op. Every other member throws ObjectDisposedException once this
        // has run.
        if (!_disposed)
        {
            _disposed = true;
            _handle.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Detects the capabilities this host build can honestly advertise.</summary>
    /// <remarks>
    /// <see cref="StorageCapabilities.PowerSafeFlush"/> is advertised everywhere except macOS, Mac
    /// Catalyst and iOS. There <c>fsync</c> is a performance hint, not a durability barrier; the
    /// genuine barrier is <c>F_FULLFSYNC</c>, and the optional ultimate-parity mode that issues it is
    /// layered above this device (C10). A read-only device cannot resize, so it drops
    /// <see cref="StorageCapabilities.Preallocate"/> and <see cref="StorageCapabilities.Truncate"/>.
    /// </remarks>
    internal static StorageCapabilities DetectCapabilities(bool readOnly)
    {
        // These are the bits a read-only device must not report, because it cannot change its
        // length.
        const StorageCapabilities Resizing =
            StorageCapabilities.Preallocate |
            StorageCapabilities.Truncate;

        var capabilities =
            StorageCapabilities.SynchronousIo |
            StorageCapabilities.DurableFlush |
            StorageCapabilities.Preallocate |
            StorageCapabilities.Truncate |
            StorageCapabilities.ScatterGather |
            StorageCapabilities.ConcurrentWriters |
            StorageCapabilities.StableAfterFlush;
        // PowerSafeFlush is the only bit that depends on the host OS. Every other bit depends only
        // on readOnly.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst() && !OperatingSystem.IsIOS())
        {
            capabilities |= StorageCapabilities.PowerSafeFlush;
        }
        if (readOnly)
        {
            capabilities &= ~Resizing;
        }
        return capabilities;
    }

    private const uint FsctlSetSparse = 0x000900C4;

    /// <summary>
    /// SetLastError keeps the Win32 error available to the caller, although MarkSparse does not
    /// read it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode,
        nint inBuffer, uint inBufferSize, nint outBuffer, uint outBufferSize, out uint bytesReturned, nint overlapped);

    private static void MarkSparse(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        // Best-effort: a sparse file costs nothing to mark and means a freshly-created volume does
        // not allocate its whole length; if the control is unavailable the file is simply dense.
        try
        {
            // The return value is ignored. A failed control leaves the file dense, and the open
            // still succeeds.
            DeviceIoControl(handle, FsctlSetSparse, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);
        }
        catch (EntryPointNotFoundException)
        {
            // Reduced Win32 environments and sandboxes may not expose the control; a dense file is
            // still correct, just larger up front.
        }
    }

    private void ThrowIfReadOnly()
    {
        if (_readOnly)
        {
            throw new StorageDeviceException(StorageFaultKind.AccessDenied, Name, "the device was opened read-only");
        }
    }

    private static StorageDeviceException Translate(Exception ex, string deviceName, string message)
    {
        // The first matching arm wins. The not-found types derive from IOException and are classed
        // before the disk-full test, and any other I/O error falls through to DeviceError.
        var kind = ex switch
        {
            UnauthorizedAccessException => StorageFaultKind.AccessDenied,
            FileNotFoundException or DirectoryNotFoundException => StorageFaultKind.OutOfRange,
            IOException io when IsDiskFull(io) => StorageFaultKind.OutOfSpace,
            _ => StorageFaultKind.DeviceError,
        };
        return new StorageDeviceException(kind, deviceName, message, ex);
    }

    /// <summary>True when the host <see cref="IOException"/> is the out-of-space class.</summary>
    private static bool IsDiskFull(IOException ex)
    {
        // The hosts disagree on the precise code, but each is the same condition from Elvitia Db's
        // point of view: there is no room for the write, so it is `OutOfSpace`.
        var code = ex.HResult & 0xFFFF;
        // An HResult built from a Win32 error carries that code in its low 16 bits, which is what
        // the masked value holds here.
        if (OperatingSystem.IsWindows())
        {
            const int HandleDiskFull = 39;            // ERROR_HANDLE_DISK_FULL
            const int DiskFull = 112;                 // ERROR_DISK_FULL
            return code is HandleDiskFull or DiskFull;
        }
        // Off Windows, the masked value is compared against the errno value for a full device.
        const int Enospc = 28; // ENOSPC on Linux, macOS/iOS and the BSDs
        return code == Enospc;
    }
}
