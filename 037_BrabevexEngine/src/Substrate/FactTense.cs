namespace Brabevex.Engine.Substrate;

/// <summary>The tense a fact was stated in.</summary>
public enum FactTense : byte
{
    /// <summary>
    /// Zero is Unknown, so an unset tense is not read as past.
    /// </summary>
    Unknown = 0,
    Past = 1,
    NonPast = 2,
}
