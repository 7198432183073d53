namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// A node's request to join the cluster. Created unapproved; a single
/// device-code login on the node's own admin UI approves it
/// (<see cref="IControlApi.ApproveEnrollmentAsync"/>), after which the
/// next heartbeat is admitted and carries the node's session.
/// </summary>
public sealed record NodeEnrollment
{
    public required string Id { get; init; }       // opaque assigned id
    public required string Name { get; init; }
    public required Uri Endpoint { get; init; }    // node's admin address
    /// <summary>
    /// Not required, so an unset status is the enum's default value.
    /// </summary>
    public NodeEnrollmentStatus Status { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    /// <summary>
    /// Nullable because an enrollment is created unapproved and has no approval time yet.
    /// </summary>
    public DateTimeOffset? ApprovedUtc { get; init; }
}
