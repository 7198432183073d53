namespace Brabevex.Engine.Substrate;

/// <summary>Grammatical voice of a clause.</summary>
public enum ClauseVoice : byte
{
    /// <summary>
    /// Zero is Unknown, so a default-initialized value reads as unclassified.
    /// </summary>
    Unknown = 0,
    Active = 1,
    Passive = 2,
}
