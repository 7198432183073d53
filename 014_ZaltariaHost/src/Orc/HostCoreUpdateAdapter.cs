/*
 * Exposes HostUpdateService through the IUpdateService interface.
 */
using Elvitia.Host.Core.Services.Interfaces;

namespace Zaltaria.Host.Orc;

public sealed class HostCoreUpdateAdapter : IUpdateService
{
    private readonly HostUpdateService _updates;

    public HostCoreUpdateAdapter(HostUpdateService updates)
    {
        _updates = updates;
    }

    /// <summary>
    /// Channel and isService are ignored, and a no-op callback is passed; only the exact result
    /// "applied" counts as true.
    /// </summary>
    public async Task<bool> CheckAndApplyUpdateAsync(string channel, bool isService)
    {
        var result = await _updates.CheckAndApplyAsync(() => Task.CompletedTask).ConfigureAwait(false);
        return string.Equals(result, "applied", StringComparison.Ordinal);
    }
}
