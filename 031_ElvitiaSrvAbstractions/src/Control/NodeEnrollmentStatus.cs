namespace Elvitia.Srv.Abstractions.Control;

/// <summary>Where a node's request to join stands.</summary>
public enum NodeEnrollmentStatus
{
    /// <summary>Waiting for approval.</summary>
    Pending,
    /// <summary>Approved.</summary>
    Approved,
}
