// Stand-in for the FenbeTix server API (repositories, branches, trees, files, commits), which the
// editor reaches through the Elvitia SDK. Here the repositories are folders on this machine:
// <root>/<owner>/<slug>/<branch>/<files>, root = FENBETIX_STANDIN_DIR, else "fenbetix-standin" in
// the app data folder. Shas are git blob shas; each write appends a commit to
// <root>/<owner>/<slug>/.commits/<branch>.log. Calls without a signed-in client key are refused.
using System.Security.Cryptography;
using System.Text;
using Elvitia.SDK.Models;

namespace Elvitia.Markdown.Services;

public sealed class FenbeTixSdkApi : IFenbeTixApi
{
    private readonly string _root;

    public FenbeTixSdkApi(string? root = null)
    {
        _root = root ?? Environment.GetEnvironmentVariable("FENBETIX_STANDIN_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "fenbetix-standin");
    }

    public Task<IReadOnlyList<FenbeTixRepo>> ListRepositoriesAsync(CancellationToken ct = default)
    {
        RequireClientKey();
        var repos = new List<FenbeTixRepo>();
        foreach (var owner in Folders(_root))
            foreach (var slug in Folders(Path.Combine(_root, owner)))
            {
                var branches = Folders(Path.Combine(_root, owner, slug));
                if (branches.Count == 0) continue;
                repos.Add(new FenbeTixRepo(owner, slug, slug, branches.Contains("main") ? "main" : branches[0]));
            }
        return Task.FromResult<IReadOnlyList<FenbeTixRepo>>(repos);
    }

    public Task<IReadOnlyList<FenbeTixBranch>> ListBranchesAsync(string owner, string slug, CancellationToken ct = default)
    {
        RequireClientKey();
        var names = Folders(Dir(owner, slug));
        var defaultBranch = names.Contains("main") ? "main" : names.FirstOrDefault();
        IReadOnlyList<FenbeTixBranch> list = names
            .Select(n => new FenbeTixBranch(n, Head(owner, slug, n), n == defaultBranch))
            .ToList();
        return Task.FromResult(list);
    }

    public Task<IReadOnlyList<FenbeTixTreeEntry>> GetTreeAsync(string owner, string slug, string branch, string path,
        CancellationToken ct = default)
    {
        RequireClientKey();
        var dir = Dir(owner, slug, branch, path);
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException($"{path} is not a folder on {branch}.");
        IReadOnlyList<FenbeTixTreeEntry> entries = Folders(dir).Select(d => new FenbeTixTreeEntry(d, string.Empty, true))
            .Concat(Directory.GetFiles(dir).Select(f => new FenbeTixTreeEntry(Path.GetFileName(f), BlobSha(File.ReadAllBytes(f)), false)))
            .ToList();
        return Task.FromResult(entries);
    }

    public async Task<FenbeTixFile?> GetFileAsync(string owner, string slug, string branch, string path,
        CancellationToken ct = default)
    {
        RequireClientKey();
        var file = Dir(owner, slug, branch, path);
        if (!File.Exists(file)) return null;
        var bytes = await File.ReadAllBytesAsync(file, ct);
        return new FenbeTixFile(Encoding.UTF8.GetString(bytes), BlobSha(bytes));
    }

    public async Task<FenbeTixCommitResult> WriteFileAsync(string owner, string slug, string branch, string path,
        string content, string message, CancellationToken ct = default)
    {
        RequireClientKey();
        if (!Directory.Exists(Dir(owner, slug, branch)))
            throw new DirectoryNotFoundException($"{owner}/{slug} has no branch {branch}.");
        var file = Dir(owner, slug, branch, path);
        var bytes = Encoding.UTF8.GetBytes(content);
        var blob = BlobSha(bytes);
        if (File.Exists(file) && BlobSha(await File.ReadAllBytesAsync(file, ct)) == blob)
            return new FenbeTixCommitResult(blob, string.Empty, branch);

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, bytes, ct);
        var parent = Head(owner, slug, branch);
        var commit = Sha1Hex(Encoding.UTF8.GetBytes($"{parent}\n{path}\n{blob}\n{DateTimeOffset.UtcNow:O}\n{message}"));
        var log = Path.Combine(Dir(owner, slug), ".commits", branch + ".log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        await File.AppendAllTextAsync(log, $"{commit}\t{path}\t{blob}\t{message.ReplaceLineEndings(" ")}\n", ct);
        return new FenbeTixCommitResult(blob, commit, branch);
    }

    private static void RequireClientKey()
    {
        if (string.IsNullOrWhiteSpace(ElvitiaStaticSettings.ClientKey))
            throw new UnauthorizedAccessException("Sign in to ELVITIA to use FenbeTix.");
    }

    private string Head(string owner, string slug, string branch)
    {
        var log = Path.Combine(Dir(owner, slug), ".commits", branch + ".log");
        var last = File.Exists(log) ? File.ReadLines(log).LastOrDefault() : null;
        return last?.Split('\t')[0] ?? string.Empty;
    }

    /// <summary>A path under the root; segments that climb out of it are refused.</summary>
    private string Dir(params string[] parts)
    {
        var full = Path.GetFullPath(Path.Combine(_root, Path.Combine(parts.Select(p => p.Trim('/')).ToArray())));
        var root = Path.GetFullPath(_root);
        if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException("Path leaves the repository.");
        return full;
    }

    private static List<string> Folders(string dir) => !Directory.Exists(dir)
        ? new List<string>()
        : Directory.GetDirectories(dir).Select(Path.GetFileName).Where(n => !n!.StartsWith('.'))
            .Select(n => n!).Order(StringComparer.Ordinal).ToList();

    private static string BlobSha(byte[] content) =>
        Sha1Hex([.. Encoding.ASCII.GetBytes($"blob {content.Length}\0"), .. content]);

    private static string Sha1Hex(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
}
