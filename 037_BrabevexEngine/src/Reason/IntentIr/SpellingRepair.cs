namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// A single autocorrected token recorded for the engine's undo/why surface.
/// </summary>
/// <param name="Original">The token's typed surface form.</param>
/// <param name="Corrected">The corrected surface form substituted for it.</param>
public sealed record SpellingRepair(string Original, string Corrected)
{
    /// <summary>The undo-log line this repair contributes.</summary>
    public string Describe()
    {
        // The arrow separates typed and corrected forms, e.g. "teh→the".
        return Original + "→" + Corrected;
    }
}
