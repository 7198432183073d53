using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// The apps of the Start menu: every shortcut (all users' and this user's) whose target is an
/// existing .exe, once per executable, named after the shortcut.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstalledAppCatalog : IInstalledAppCatalog
{
    public Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Scan(cancellationToken), cancellationToken);

    private static IReadOnlyList<InstalledAppInfo> Scan(CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var apps = new List<InstalledAppInfo>();
        var walk = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var shortcut in Directory.EnumerateFiles(folder, "*.lnk", walk))
            {
                ct.ThrowIfCancellationRequested();
                var target = ShortcutTarget(shortcut);
                if (target is null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target) || !seen.Add(target))
                    continue;
                apps.Add(new InstalledAppInfo(Path.GetFileNameWithoutExtension(shortcut), Path.GetFileName(target), target, "start_menu"));
            }
        }
        return apps.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The target path of a .lnk through the shell's ShellLink object; null when it has none
    /// (advertised installer shortcuts, URLs) or cannot be read.</summary>
    private static string? ShortcutTarget(string shortcut)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(shortcut, 0);
            var path = new StringBuilder(260);
            ((IShellLinkW)link).GetPath(path, path.Capacity, 0, 0);
            return path.Length > 0 ? path.ToString() : null;
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            if (link is not null) Marshal.ReleaseComObject(link);
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>IShellLinkW up to GetPath, its first method; the later slots are not called.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, nint pfd, uint fFlags);
    }
}
