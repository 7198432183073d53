using Brabevex.Engine.Reason;

namespace Brabevex.Engine.External.Crm;

/// <summary>
/// Storage entitlement per subscription: Free 5 GB, Pro 25 GB, Team 25 GB per paid seat,
/// plus 5 GB for each storage add-on bundle.
/// </summary>
public static class SubscriptionTierCapabilities
{
    private const long GiB = 1024L * 1024L * 1024L;
    public const long FreeCapBytes = 5 * GiB;
    public const long ProCapBytes = 25 * GiB;
    public const long AddonBundleBytes = 5 * GiB;

    public static long StorageCapBytes(SubscriptionTier tier, int paidSeats, int storageAddonBundles)
    {
        long baseCap = tier switch
        {
            SubscriptionTier.Pro => ProCapBytes,
            SubscriptionTier.Team => ProCapBytes * Math.Max(paidSeats, 1),
            _ => FreeCapBytes,
        };
        return baseCap + AddonBundleBytes * Math.Max(storageAddonBundles, 0);
    }
}
