namespace Brabevex.Engine.Substrate;

/// <summary>How general a statement is.</summary>
public enum GeneralizationLevel : byte
{
    /// <summary>
    /// Zero is Unknown, so an unset level is not read as an instance.
    /// </summary>
    Unknown = 0,
    Instance = 1,
    Generic = 2,
    Universal = 3,
}
