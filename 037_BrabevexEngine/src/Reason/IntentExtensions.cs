namespace Brabevex.Engine.Reason;

/// <summary>
/// Small display helpers on <see cref="Intent"/>.
/// </summary>
public static class IntentExtensions
{
    /// <summary>
    /// Any Intent value not listed, including undefined numeric values, maps to "unknown" instead
    /// of throwing.
    /// </summary>
    public static string Tag(this Intent i) => i switch
    {
        Intent.Fact    => "fact",
        Intent.Goal    => "goal",
        Intent.Request => "request",
        Intent.Query   => "query",
        Intent.Ack     => "ack",
        _              => "unknown",
    };
}
