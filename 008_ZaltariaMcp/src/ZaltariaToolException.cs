namespace Zaltaria.Mcp;

/// <summary>A tool failure that carries a machine-readable error code next to its message.</summary>
public sealed class ZaltariaToolException : Exception
{
    public ZaltariaToolException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Kept apart from the message so callers can branch on it without parsing text.
    /// </summary>
    public string Code { get; }
}
