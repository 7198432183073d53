namespace Brabevex.Engine.Mining;

/// <summary>Reports whether a cause ↔ effect co-occurrence pair was dismissed.</summary>
public interface ICoocDismissals
{
    /// <summary>
    /// The pair is directional; dismissing cause A with effect B says nothing about B as cause with
    /// A as effect.
    /// </summary>
    bool IsDismissed(string causeSurface, string effectSurface);
}
