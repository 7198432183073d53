using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.Crm;

/// <summary>
/// The Brabevex side of billing enforcement: asks the entitlement
/// service what an account may do and caches the answer briefly
/// (<see cref="SubscriptionStatus"/>). The daemon's cloud gate
/// (Tier 2) and publish gate (Tier 1) consult this; the UI shows
/// its <see cref="SubscriptionStatus.Features"/>.
/// </summary>
public interface ISubscriptionService
{
    /// <summary>
    /// The account's entitlement, served from cache while fresh and
    /// from the service otherwise.
    /// </summary>
    Task<SubscriptionStatus> GetStatusAsync(string accountId, CancellationToken ct = default);

    /// <summary>Drops the cached entitlement so the next read resolves fresh.</summary>
    void Invalidate(string accountId);
}

/// <summary>
/// The catalog codes that grant or modify a tier.
/// </summary>
public static class SubscriptionItemCodes
{
    /// <summary>Free tier.</summary>
    public const string Free = "brabevex-free";

    /// <summary>Pro tier.</summary>
    public const string Pro = "brabevex-pro";

    /// <summary>Team tier, 5 seats included.</summary>
    public const string Team5 = "brabevex-team-5";

    /// <summary>Per-seat add-on.</summary>
    public const string TeamExtra = "brabevex-team-extra";

    /// <summary>Cloud storage add-on, 5GB.</summary>
    public const string Storage5Gb = "brabevex-storage-5gb";
}
