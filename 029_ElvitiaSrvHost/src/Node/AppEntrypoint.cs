namespace Elvitia.Srv.Host.Node;

internal static class AppEntrypoint
{
    public static bool TryResolveBundleRoot(
        string bundleDirectory,
        string bundleId,
        out string root,
        out string? error)
    {
        // root is assigned before every return so the out parameter is always set; read it only
        // when true comes back.
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleDirectory);
        root = "";
        if (string.IsNullOrWhiteSpace(bundleId)) { error = "No bundle deployed yet."; return false; }
        root = Path.Combine(bundleDirectory, bundleId);
        if (!Directory.Exists(root)) { error = "Bundle not downloaded."; return false; }
        // A bundle whose publish output sits inside one nested folder resolves to that folder
        // here.
        root = ResolveContentRoot(root);
        error = null;
        return true;
    }

    /// <summary>
    /// Returns the directory an app should run from. Some bundles nest a single folder that holds
    /// the whole publish output; when the supplied <paramref name="root"/> has no launch marker but
    /// one (and only one) sub-directory does, that sub-directory is the real content root.
    /// </summary>
    public static string ResolveContentRoot(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        if (!Directory.Exists(root)) return root;
        if (Resolve(root, null) is not null) return root;

        string? viable = null;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            // For example, if only root/app holds a launch marker, root/app is returned. If
            // root/app and root/tools both hold one, root is returned unchanged.
            if (Resolve(directory, null) is null) continue;
            if (viable is not null) return root; // several possible content roots — ambiguous
            viable = directory;
        }
        return viable ?? root;
    }

    public static string? Resolve(string root, string? configured)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        // Explicit setting wins.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var candidate = Path.Combine(root, configured);
            // Returns the configured relative path with forward slashes. When that file is
            // missing, the automatic detection below runs instead of failing.
            if (File.Exists(candidate)) return configured.Replace('\\', '/');
        }

        if (!Directory.Exists(root)) return null;

        // .NET app: one assembly with a runtimeconfig.json. Framework DLLs carry their own
        // runtimeconfig.json but are not entrypoints — skipping them is what lets a self-contained
        // publish resolve automatically.
        var managed = new List<string>();
        foreach (var config in Directory.EnumerateFiles(root, "*.runtimeconfig.json", SearchOption.TopDirectoryOnly))
        {
            // Strips two extensions: "Shop.runtimeconfig.json" gives "Shop".
            var stem = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(config));
            if (string.IsNullOrWhiteSpace(stem) || IsFrameworkStem(stem)) continue;

            // A .dll is preferred over an .exe with the same stem. A config with neither file next
            // to it is ignored.
            if (File.Exists(Path.Combine(root, stem + ".dll"))) managed.Add(stem + ".dll");
            else if (File.Exists(Path.Combine(root, stem + ".exe"))) managed.Add(stem + ".exe");
        }

        if (managed.Count == 1) return managed[0];

        // More than one — prefer the one named like the bundle folder, else the first found.
        if (managed.Count > 1)
        {
            // Trimming first stops a trailing separator from yielding an empty name:
            // "/bundles/shop/" gives "shop".
            var bundleName = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            foreach (var candidate in managed)
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(candidate), bundleName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return managed[0];
        }

        return null;
    }

    private static bool IsFrameworkStem(string stem) =>
        stem.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
        stem.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
        stem.StartsWith("Azure.", StringComparison.OrdinalIgnoreCase);
}
