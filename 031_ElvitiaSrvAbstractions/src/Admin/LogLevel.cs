namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>Severity of a stored log entry.</summary>
public enum LogLevel
{
    /// <summary>Finest detail.</summary>
    Trace,
    /// <summary>Diagnostic detail.</summary>
    Debug,
    /// <summary>Informative.</summary>
    Information,
    /// <summary>Something unexpected that did not fail.</summary>
    Warning,
    /// <summary>A failure.</summary>
    Error,
    /// <summary>A severe failure.</summary>
    Critical,
}
