namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Atomic <c>qType → aFrameId</c> edge row stored in <see cref="AnsweredByGraph"/>.
/// One row per <c>(qType, AFrame)</c> pair.
/// </summary>
public sealed record AnsweredByEdge(
    string QType,
    string AFrameSignature,
    int Count,
    int FromModelDistill,
    int FromHumanOrOther,
    int Wins = 0,
    int Demotions = 0)
{
    /// <summary>
    /// The unit separator joins the two parts, so a pair whose QType ends where another begins
    /// cannot collide unless either string itself contains that character.
    /// </summary>
    public string Key => QType + "\x1F" + AFrameSignature;

    /// <summary>Effective score for ranking: base Count + Wins - Demotions.</summary>
    public int Score => Count + Wins - Demotions;
}
