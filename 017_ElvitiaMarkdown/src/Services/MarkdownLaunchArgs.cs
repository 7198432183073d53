namespace Elvitia.Markdown.Services;

/// <summary>
/// Resolves a startup file path from <c>argv</c> for "Open with" integration.
/// Windows habitually passes <c>"%1"</c>; we also accept <c>--open &lt;path&gt;</c>.
/// </summary>
public static class MarkdownLaunchArgs
{
    /// <summary>First existing-or-not <paramref name="args"/> token that looks like a file path, after the executable.</summary>
    public static string? ResolveOpenPath(string[]? args = null)
    {
        // Defaults to the real process arguments, whose first entry is the executable; callers may
        // pass a bare argv instead.
        args ??= Environment.GetCommandLineArgs();
        if (args.Length == 0) return null;

        // Skip argv[0] only when it looks like the host or app binary, so a bare file list still
        // has its first entry considered.
        int start = 0;
        if (LooksLikeExecutableArg(args[0]))
            start = 1;

        for (int i = start; i < args.Length; i++)
        {
            var a = args[i];
            if (string.IsNullOrWhiteSpace(a)) continue;

            if (IsOpenFlag(a))
            {
                // A trailing open flag with no value yields null rather than falling back to an
                // earlier or later token.
                if (i + 1 >= args.Length) return null;
                return NormalizePath(args[++i]);
            }

            // Unknown switches are skipped; a plain path beginning with '/' is also skipped here
            // and only reachable through an open flag.
            if (a.StartsWith('-') || a.StartsWith('/')) continue;

            var candidate = NormalizePath(a);
            if (candidate != null) return candidate;
        }

        return null;
    }

    static bool IsOpenFlag(string a) =>
        a == "--open" || a == "-o" || a == "/open" || a == "/o"
        || a.Equals("--file", StringComparison.OrdinalIgnoreCase)
        || a.Equals("-file", StringComparison.OrdinalIgnoreCase);

    static bool LooksLikeExecutableArg(string a)
    {
        if (string.IsNullOrWhiteSpace(a)) return false;
        try
        {
            var name = Path.GetFileName(a);
            // Matching the app name or dotnet covers both a published exe and "dotnet app.dll"
            // style launches.
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Elvitia.Markdown", StringComparison.OrdinalIgnoreCase)
                || name.Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                || name.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Expand <c>file://</c> URIs, strip quotes, return full path.</summary>
    public static string? NormalizePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Quotes are trimmed after whitespace so a value like " \"C:\\a.md\" " ends up bare.
        raw = raw.Trim().Trim('"');
        if (raw.Length == 0) return null;

        string path;
        if (raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                // If the full-path expansion throws, the URI's local path is kept as-is rather
                // than dropping the argument.
                try { path = Path.GetFullPath(uri.LocalPath); }
                catch { path = uri.LocalPath; }
            }
            else
                return null;
        }
        else
        {
            // Not a flag value (e.g. "-o" mistakenly consumed) — only treat as path when it doesn't look like our flags
            if (raw.StartsWith('-') || (raw.Length > 1 && raw[0] == '/' && !Path.IsPathRooted(raw)))
                return null;
            try { path = Path.GetFullPath(raw); }
            catch { return null; }
        }

        // The path is not checked for existence; callers decide how to handle a missing file.
        return path;
    }
}
