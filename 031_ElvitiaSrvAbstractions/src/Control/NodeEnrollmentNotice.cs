namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// What a node hands the control plane when it reports its enrollment: the
/// id to display, and the node's own admin URL — the thing the operator opens to approve
/// it. No credential travels here.
/// </summary>
public sealed record NodeEnrollmentNotice
{
    public required string EnrollmentId { get; init; }
    /// <summary>
    /// Plain string shown to the operator, unlike the Uri in NodeEnrollment.Endpoint.
    /// </summary>
    public required string AdminUrl { get; init; }
}
