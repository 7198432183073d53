/*
 * Builds a link map for one markdown document. Build normalizes the file path and extracts
 * outbound link destinations from the content. When the path is not blank, it also scans nearby
 * folders for markdown files that link back to the document. Both directions get hrefs from
 * EnumerateHrefs, which parses with Markdig and falls back to a regex. Both resolve each href
 * through MarkdownLinkResolver with existing-markdown preference, so an outbound link and a
 * backlink test resolve hrefs the same way. The inbound scan walks the roots from CollectScanRoots
 * in order, under one cap on markdown files examined.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Elvitia.Markdown.Services;

/// <summary>
/// Builds a tiny in-app link graph: outbound references from the current markdown +
/// inbound documents that link to it. Backlinks only search folders relevant to this
/// document (git root, favorites, parent chain) — not the entire filesystem.
/// </summary>
public sealed class MarkdownLinkMapService
{
    /// <summary>Cap directory entries examined per backlink scan.</summary>
    private const int MaxDirEntriesScanned = 1500;

    /// <summary>
    /// Built once and reused by every parse in EnumerateHrefs.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    // Lenient fallback when the Markdig parse fails.
    private static readonly Regex MdLinkFallback = new(
        @"\[(?:[^\]]*)\]\(([^)\s]+)(?:\s+""[^""]*"")?\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly FavoriteFoldersStore _favorites;

    /// <summary>
    /// Favorites supply extra backlink scan roots, so a null store is rejected here rather than
    /// failing later inside CollectScanRoots.
    /// </summary>
    public MarkdownLinkMapService(FavoriteFoldersStore favorites)
    {
        ArgumentNullException.ThrowIfNull(favorites);
        _favorites = favorites;
    }

    /// <summary>
    /// Returns a snapshot even for unsaved content. With no path, the title is Untitled. Relative
    /// hrefs resolve as Unresolved and become broken nodes, and no backlink scan runs.
    /// </summary>
    public LinkMapSnapshot Build(string content, string? filePath)
    {
        content ??= string.Empty;
        string? current = null;
        // If GetFullPath throws, the raw path is kept so that the title and link resolution still
        // have a base to work from.
        try
        {
            if (!string.IsNullOrWhiteSpace(filePath))
                current = Path.GetFullPath(filePath);
        }
        catch { current = filePath; }

        var title = string.IsNullOrWhiteSpace(current) ? "Untitled" : Path.GetFileName(current);
        var outbound = ExtractOutbound(content, current);
        var inbound = string.IsNullOrWhiteSpace(current)
            ? Array.Empty<LinkMapNode>()
            : FindInbound(current, CollectScanRoots(current));

        return new LinkMapSnapshot(title, current, inbound, outbound);
    }

    /// <summary>Destinations from [text](url) and autolinks, annotated for the UI.</summary>
    private IReadOnlyList<LinkMapNode> ExtractOutbound(string content, string? currentPath)
    {
        // Nodes are deduplicated by Id, case-insensitively, keeping the first href seen. For
        // example, with preferExistingMarkdown both "setup" and "Setup.md" can resolve to the same
        // setup.md file and give a single node.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<LinkMapNode>();
        foreach (var href in EnumerateHrefs(content))
        {
            var resolved = MarkdownLinkResolver.Resolve(href, currentPath, preferExistingMarkdown: true);
            var node = ToOutboundNode(href, resolved);
            if (node is not null && seen.Add(node.Id))
                list.Add(node);
        }
        return list
            .OrderBy(n => n.Status) // valid, missing, broken, external
            .ThenBy(n => n.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each Id carries a kind prefix (anchor:, ext:, file:, dir:, broken:), so an anchor, a URL and
    /// a file with the same text never collide in the caller's seen set.
    /// </summary>
    private static LinkMapNode? ToOutboundNode(string href, MarkdownLinkResolver.Result resolved)
    {
        switch (resolved.Kind)
        {
            case MarkdownLinkResolver.Kind.Anchor:
                // Anchors are reported as Valid without checking for a matching heading. A bare
                // "#" gives an empty anchor and the label "#".
                return new LinkMapNode(
                    Id: "anchor:" + (resolved.Anchor ?? href),
                    Label: "#" + resolved.Anchor,
                    FullPath: null,
                    ExternalUri: null,
                    HrefDisplay: href,
                    Status: LinkMapStatus.Valid,
                    Direction: LinkMapDirection.Outbound,
                    Anchor: resolved.Anchor);

            // The resolver returns the whole trimmed href as the URI, fragment included, so it
            // serves as both the Id suffix and the link target.
            case MarkdownLinkResolver.Kind.External:
                return new LinkMapNode(
                    Id: "ext:" + (resolved.ExternalUri ?? href),
                    Label: TruncateLabel(resolved.ExternalUri ?? href),
                    FullPath: null,
                    ExternalUri: resolved.ExternalUri ?? href,
                    HrefDisplay: href,
                    Status: LinkMapStatus.External,
                    Direction: LinkMapDirection.Outbound,
                    Anchor: null);

            case MarkdownLinkResolver.Kind.LocalFile:
                var path = resolved.Path!;
                // Existence is checked at map time. A target that is neither a file nor a
                // directory gets Missing status but keeps its full path.
                var isFile = File.Exists(path);
                var isDir = !isFile && Directory.Exists(path);
                // Trailing separators are trimmed first because GetFileName returns an empty
                // string for a path such as "docs/".
                var name = isDir
                    ? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetFileName(path);
                // For a filesystem root such as "C:\", GetFileName still yields nothing, so the
                // whole path becomes the label.
                if (string.IsNullOrEmpty(name)) name = path;
                return new LinkMapNode(
                    Id: (isDir ? "dir:" : "file:") + path,
                    Label: isDir ? (name.EndsWith('/') || name.EndsWith('\\') ? name : name + "/") : name,
                    FullPath: path,
                    ExternalUri: null,
                    HrefDisplay: href,
                    Status: isFile || isDir ? LinkMapStatus.Valid : LinkMapStatus.Missing,
                    Direction: LinkMapDirection.Outbound,
                    Anchor: resolved.Anchor);

            // This covers Unresolved, for example a relative href with no current file, or a path
            // that GetFullPath rejects.
            default:
                return new LinkMapNode(
                    Id: "broken:" + href,
                    Label: TruncateLabel(href),
                    FullPath: null,
                    ExternalUri: null,
                    HrefDisplay: href,
                    Status: LinkMapStatus.Broken,
                    Direction: LinkMapDirection.Outbound,
                    Anchor: null);
        }
    }

    /// <summary>
    /// Find other markdown files whose link graph references <paramref name="centerPath"/>.
    /// Scans only bounded roots (git worktree, favorites, parents), not whole disks.
    /// </summary>
    private IReadOnlyList<LinkMapNode> FindInbound(string centerPath, IReadOnlyList<string> roots)
    {
        // Roots overlap (the git root usually contains the parent folders), so the same file can
        // be enumerated more than once. This set keeps one node per full path.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<LinkMapNode>();
        // A single counter spans all roots. Files are counted before they are read, including the
        // center file, unreadable files and repeats under overlapping roots. Once the count
        // reaches 1500, the remaining files and roots are skipped.
        int scanned = 0;

        foreach (var root in roots)
        {
            if (scanned >= MaxDirEntriesScanned) break;
            if (!Directory.Exists(root)) continue;

            foreach (var file in EnumerateMarkdownFiles(root))
            {
                if (scanned >= MaxDirEntriesScanned) break;
                scanned++;

                string full;
                try { full = Path.GetFullPath(file); }
                catch { continue; }
                // A document's links to itself are not listed as backlinks.
                if (string.Equals(full, centerPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                string text;
                try { text = File.ReadAllText(full); }
                catch { continue; }

                // The candidate's hrefs are resolved relative to the candidate itself, not to the
                // center file.
                if (!FileLinksToTarget(text, full, centerPath))
                    continue;

                if (seen.Add(full))
                {
                    found.Add(new LinkMapNode(
                        Id: "in:" + full,
                        Label: Path.GetFileName(full),
                        FullPath: full,
                        ExternalUri: null,
                        HrefDisplay: full,
                        Status: LinkMapStatus.Valid,
                        Direction: LinkMapDirection.Inbound,
                        Anchor: null));
                }
            }
        }

        return found
            .OrderBy(n => n.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Folders likely to contain the "other" notes in a trail.</summary>
    private IReadOnlyList<string> CollectScanRoots(string centerPath)
    {
        // Add normalizes each candidate, drops paths that do not exist or cannot be resolved, and
        // ignores duplicates. Root order decides where the scan budget is spent first.
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            try { p = Path.GetFullPath(p); } catch { return; }
            if (!Directory.Exists(p)) return;
            if (!seen.Add(p)) return;
            roots.Add(p);
        }

        // Order of roots: the git root, then favorites, then the file's own folder and its
        // ancestors.
        Add(TryFindGitRoot(centerPath));
        foreach (var fav in _favorites.GetAll())
            Add(fav);
        try { Add(Path.GetDirectoryName(centerPath)); }
        catch { }
        // A couple of ancestor dirs are the usual "peer notes" neighborhood.
        try
        {
            // The loop adds the file's folder plus up to two ancestors. For /a/b/c/note.md it adds
            // /a/b/c (already present, so skipped), /a/b and /a.
            var dir = Path.GetDirectoryName(centerPath);
            for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++)
            {
                Add(dir);
                var up = Path.GetDirectoryName(dir);
                if (string.Equals(up, dir, StringComparison.OrdinalIgnoreCase))
                    break;
                dir = up;
            }
        }
        catch { }

        return roots;
    }

    /// <summary>
    /// Walks upward from the file's folder and returns the nearest folder containing a .git entry.
    /// The entry can be a directory or a file; git uses a file for worktrees and submodules.
    /// Returns null if none is found or a path call throws.
    /// </summary>
    private static string? TryFindGitRoot(string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            while (!string.IsNullOrEmpty(dir))
            {
                var git = Path.Combine(dir, ".git");
                if (Directory.Exists(git) || File.Exists(git))
                    return dir;
                var parent = Path.GetDirectoryName(dir);
                if (string.Equals(parent, dir, StringComparison.OrdinalIgnoreCase))
                    break;
                dir = parent;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns at the first local link that resolves to the target. The fragment is split off
    /// during resolution, so "target.md#intro" and an extensionless "target" both match target.md.
    /// </summary>
    private static bool FileLinksToTarget(string content, string sourcePath, string targetPath)
    {
        foreach (var href in EnumerateHrefs(content))
        {
            var r = MarkdownLinkResolver.Resolve(href, sourcePath, preferExistingMarkdown: true);
            if (r.Kind != MarkdownLinkResolver.Kind.LocalFile || r.Path is null) continue;
            if (MarkdownLinkResolver.PathsEqual(r.Path, targetPath))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns unique hrefs, compared ordinally, in document order: inline links first, then
    /// autolinks.
    /// </summary>
    private static IEnumerable<string> EnumerateHrefs(string content)
    {
        if (string.IsNullOrEmpty(content))
            return Array.Empty<string>();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();

        MarkdownDocument? doc = null;
        // The regex fallback runs only when Parse throws. In that case the captured destination of
        // each bracket-paren link is returned as written.
        try { doc = Markdig.Markdown.Parse(content, Pipeline); }
        catch { doc = null; }

        if (doc is null)
        {
            foreach (Match m in MdLinkFallback.Matches(content))
            {
                var url = m.Groups[1].Value;
                if (seen.Add(url))
                    list.Add(url);
            }
            return list;
        }

        // Regular links [text](url). Images are skipped — the preview still renders them.
        foreach (var link in doc.Descendants<LinkInline>())
        {
            if (link.IsImage) continue;
            var url = link.Url;
            if (!string.IsNullOrWhiteSpace(url) && seen.Add(url))
                list.Add(url);
        }

        // Autolinks <https://...>
        foreach (var auto in doc.Descendants<AutolinkInline>())
        {
            var url = auto.Url;
            if (!string.IsNullOrWhiteSpace(url) && seen.Add(url))
                list.Add(url);
        }

        return list;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. Because it yields lazily, the caller's scan cap
    /// also stops further directory listing. A folder is skipped when starting its enumeration
    /// throws.
    /// </summary>
    private static IEnumerable<string> EnumerateMarkdownFiles(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> files;
            IEnumerable<string> dirs;
            try
            {
                files = Directory.EnumerateFiles(dir);
                dirs = Directory.EnumerateDirectories(dir);
            }
            catch { continue; }

            foreach (var f in files)
            {
                if (FolderTreeService.IsMarkdownFile(f))
                    yield return f;
            }

            foreach (var sub in dirs)
            {
                var name = Path.GetFileName(sub);
                if (string.IsNullOrEmpty(name)) continue;
                // Hidden folders are pruned, except .github. The next check prunes common
                // dependency and build-output folders by exact name.
                if (name.StartsWith('.') && !name.Equals(".github", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name is "node_modules" or "bin" or "obj" or "dist" or "packages")
                    continue;
                stack.Push(sub);
            }
        }
    }

    /// <summary>
    /// Keeps labels at most max characters. For example, a 50-character URL becomes its first 35
    /// characters plus "…", 36 in total.
    /// </summary>
    private static string TruncateLabel(string s, int max = 36)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        return s.Substring(0, max - 1) + "…";
    }
}
