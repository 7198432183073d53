using Brabevex.Engine.Reason;

namespace Brabevex.Engine.External.Crm;

/// <summary>
/// Discrete-field subscription record exposed by
/// <see cref="ISubscriptionService"/>. Resolves CRM line-items into the
/// few fields the engine actually consults.
/// </summary>
public sealed record SubscriptionStatus(
    SubscriptionTier Tier,
    int PaidSeats,
    int StorageAddonBundles,
    bool IsActive,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Subscription tier after resolving Pro + Team + addons. Maps
    /// directly onto the engine's existing <see cref="SubscriptionTier"/>.
    /// </summary>
    public SubscriptionTier Tier { get; init; } = Tier;

    /// <summary>
    /// Paid seats. Pro = 1 seat per unit, Team = 5 per bundle + N extras.
    /// Surfaced alongside Tier so a consumer can display seat-count UI
    /// without a second lookup.
    /// </summary>
    public int PaidSeats { get; init; } = PaidSeats;

    /// <summary>
    /// Number of 5 GB storage add-on bundles attached. Resolves into the
    /// engine's storage cap via
    /// <see cref="SubscriptionTierCapabilities.StorageCapBytes"/>.
    /// </summary>
    public int StorageAddonBundles { get; init; } = StorageAddonBundles;

    /// <summary>
    /// True when the subscription is currently entitling (not lapsed,
    /// not paused).
    /// </summary>
    public bool IsActive { get; init; } = IsActive;

    /// <summary>
    /// UTC timestamp at which the subscription state expires + needs a
    /// CRM re-check.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; } = ExpiresAtUtc;

    /// <summary>
    /// Storage cap in bytes derived from the resolved tier + paid seats +
    /// add-on bundles. Computed property (not stored) so subscription
    /// changes recompute automatically.
    /// </summary>
    public long StorageCapBytes =>
        SubscriptionTierCapabilities.StorageCapBytes(Tier, PaidSeats, StorageAddonBundles);

    /// <summary>
    /// Default status for an account the CRM has no record of —
    /// Free + zero seats + zero add-ons + active.
    /// </summary>
    public static SubscriptionStatus Free { get; } = new(
        Tier:                SubscriptionTier.Free,
        PaidSeats:           0,
        StorageAddonBundles: 0,
        IsActive:            true,
        ExpiresAtUtc:        DateTimeOffset.MaxValue);
}
