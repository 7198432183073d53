namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>The source of a stored log entry.</summary>
public enum LogKind
{
    /// <summary>Written by the platform itself.</summary>
    Platform,
    /// <summary>A site's standard output.</summary>
    Stdout,
    /// <summary>A site's standard error.</summary>
    Stderr,
    /// <summary>Reported from a browser.</summary>
    Browser,
    /// <summary>A request access record.</summary>
    Access,
}
