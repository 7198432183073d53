/*
 * Contract for asynchronously listing installed applications as a read-only list.
 */
namespace Zaltaria.Abstractions.Desktop;

public interface IInstalledAppCatalog
{
    Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken cancellationToken = default);
}
