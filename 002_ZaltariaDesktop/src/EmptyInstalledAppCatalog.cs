using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop;

/// <summary>
/// Installed-app catalog for platforms without an app scan: the list is always empty.
/// </summary>
public sealed class EmptyInstalledAppCatalog : IInstalledAppCatalog
{
    public Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<InstalledAppInfo>>(Array.Empty<InstalledAppInfo>());
}
