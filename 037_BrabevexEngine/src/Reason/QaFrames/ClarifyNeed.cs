namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>Clarify seed text paired with its basis class (see <see cref="ClarifyMove"/>).</summary>
public sealed record ClarifyNeed(string Text, ClarifyNeedClass Class);
