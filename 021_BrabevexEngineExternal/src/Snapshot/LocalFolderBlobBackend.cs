namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// <see cref="IBlobBackend"/> over a local folder: each blob is one file under the root, and
/// the URI handed back is its <c>file://</c> address, which <see cref="Tier1SnapshotLoader"/>
/// reads directly.
/// </summary>
public sealed class LocalFolderBlobBackend : IBlobBackend
{
    private readonly string _root;

    public LocalFolderBlobBackend(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
    }

    public async Task<string> UploadAsync(string name, byte[] bytes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        string path = PathFor(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        return new Uri(path).AbsoluteUri;
    }

    public async Task<byte[]> TryDownloadAsync(string name, CancellationToken ct = default)
    {
        string path = PathFor(name);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false) : null!;
    }

    private string PathFor(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return Path.Combine(_root, name);
    }
}
