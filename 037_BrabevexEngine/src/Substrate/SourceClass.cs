namespace Brabevex.Engine.Substrate;

/// <summary>Whether a source is public or private.</summary>
public enum SourceClass : byte
{
    /// <summary>
    /// Zero is Unknown, so an unset class is neither public nor private.
    /// </summary>
    Unknown = 0,
    Public = 1,
    Private = 2,
    HumanAuthored = 3,
}
