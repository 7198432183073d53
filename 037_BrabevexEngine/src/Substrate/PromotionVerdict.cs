namespace Brabevex.Engine.Substrate;

/// <summary>The verdict on promoting a candidate.</summary>
public enum PromotionVerdict : byte
{
    /// <summary>
    /// Zero is Reject, so a default verdict never promotes a candidate.
    /// </summary>
    Reject = 0,
    Hold = 1,
    Promote = 2,
}
