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
    /// <summary>A self-update that was held back (the name the host's switch uses for <see cref="Error"/>).</summary>
    Hold = Error,
    /// <summary>A self-update that was rolled back (the name the host's switch uses for <see cref="Critical"/>).</summary>
    Rollback = Critical,
}
