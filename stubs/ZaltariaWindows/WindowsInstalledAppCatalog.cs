// Stand-in for the Windows installed-app scan (Start menu / registry) of Zaltaria.Desktop.Windows.
// Answers as 002's EmptyInstalledAppCatalog: the list is always empty.
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop.Windows;

public sealed class WindowsInstalledAppCatalog : IInstalledAppCatalog
{
    private readonly EmptyInstalledAppCatalog _inner = new();

    public Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken cancellationToken = default) => _inner.ListAsync(cancellationToken);
}
