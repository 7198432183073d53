namespace Brabevex.Engine.Mining;

/// <summary>Reports whether a natural-language concept ↔ code symbol bridge was dismissed.</summary>
public interface IBridgeDismissals
{
    /// <summary>
    /// Both arguments are matched as a pair, so a dismissal covers one concept and symbol pair, not
    /// either side alone.
    /// </summary>
    bool IsDismissed(string nlConcept, string codeSymbol);
}
