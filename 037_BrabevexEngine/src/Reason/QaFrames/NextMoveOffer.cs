using System.Diagnostics.CodeAnalysis;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M119 (sidecar) — optional, READ-ONLY upstream cleanup nudge.
///
/// Emitted only when the authored atom carries an explicit related offer.
/// No inference when absent.
/// </summary>
public static class NextMoveOffer
{
    /// <summary>True when the authored atom carries an explicit related offer.</summary>
    public static bool ShouldOffer(string? relatedOffer)
        => !string.IsNullOrWhiteSpace(relatedOffer);

    public static bool TryBuildOffer(string? relatedOffer, [NotNullWhen(true)] out string? offer)
    {
        offer = null;
        if (!ShouldOffer(relatedOffer))
            return false;

        // Returns the trimmed text; whitespace-only input was already refused by ShouldOffer, so
        // offer is non-null on true.
        var trimmed = relatedOffer!.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return false;

        offer = trimmed;
        return true;
    }
}
