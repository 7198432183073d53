namespace Brabevex.Engine.Substrate;

/// <summary>Which side wins a comparison between a new and an existing value.</summary>
public enum Winner : byte
{
    /// <summary>
    /// Zero is New, so a default value picks the new side; ties need Tie set.
    /// </summary>
    New = 0,
    Existing = 1,
    Tie = 2,
}
