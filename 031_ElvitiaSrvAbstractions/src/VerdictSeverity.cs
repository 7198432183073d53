namespace Elvitia.Srv.Abstractions;

/// <summary>Reviewer verdict severity.</summary>
public enum VerdictSeverity
{
    /// <summary>Informative; nothing demanded.</summary>
    Information,
    /// <summary>An error that should be fixed.</summary>
    Error,
    /// <summary>A blocking failure.</summary>
    Critical,
}
