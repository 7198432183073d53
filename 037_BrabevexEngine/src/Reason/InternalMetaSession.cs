namespace Brabevex.Engine.Reason;

/// <summary>A dedicated engine session for internal knowledge construction.</summary>
public sealed class InternalMetaSession
{
    /// <summary>
    /// Each instance creates its own Session once and keeps it for its lifetime.
    /// </summary>
    public Session Session { get; } = new();
}
