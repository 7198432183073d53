using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Node join. <see cref="EnrollmentId"/> present = a previously enrolled
/// node's identity come to claim a prior slot. Absent = first-time enrollment.
/// </summary>
public sealed record NodeJoinRequest
{
    /// <summary>
    /// Required members are enforced on deserialize: JSON missing Name, Endpoint or Capacity throws
    /// rather than yielding null.
    /// </summary>
    public required string Name { get; init; }
    public string? JoinToken { get; init; }
    public string? EnrollmentId { get; init; }
    public required Uri Endpoint { get; init; }
    public required NodeCapacity Capacity { get; init; }

    /// <summary>The node's previous identity, if any.</summary>
    public string? PreviousNodeId { get; init; }

    /// <summary>
    /// The node's running version. Null = reported before the field shipped.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// The node's DDB runtime version, when known.
    /// </summary>
    public string? DdbVersion { get; init; }

    /// <summary>
    /// The node's operating system description. Null = reported before the
    /// field shipped.
    /// </summary>
    public string? Platform { get; init; }
}

/// <summary>
/// Node-join response. The node adopts <see cref="RuntimeId"/> directly; the
/// <see cref="ConfigVersion"/> rides along. Not accepted carries a
/// <see cref="Reason"/>.
/// </summary>
public sealed record NodeJoinResponse
{
    /// <summary>
    /// Only Accepted is required; absent RuntimeId and ConfigVersion read as 0.
    /// </summary>
    public required bool Accepted { get; init; }
    public string? Reason { get; init; }
    public string? NodeId { get; init; }
    public int RuntimeId { get; init; }
    public long ConfigVersion { get; init; }
    /// <summary>
    /// Absent keeps 2 s, but an explicit zero passes through; WithDefaults handles that case.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>
/// First call for a node with no enrollment id: the control plane records a
/// pending enrollment. May return before approval
/// (<see cref="NodeEnrollResponse.Approved"/> false); poll by re-sending until
/// approved.
/// </summary>
public sealed record NodeEnrollRequest
{
    public required string Name { get; init; }
    public required Uri Endpoint { get; init; }
    public required NodeCapacity Capacity { get; init; }
    public string? EnrollmentId { get; init; }
}

/// <summary>Enrollment result. <see cref="AdminUrl"/> is the control plane UI.</summary>
public sealed record NodeEnrollResponse
{
    /// <summary>
    /// Required: a reply without an enrollment id fails to deserialize.
    /// </summary>
    public required string EnrollmentId { get; init; }
    public string? AdminUrl { get; init; }
    /// <summary>
    /// Absent reads as false, so a reply missing it looks unapproved and the node keeps polling.
    /// </summary>
    public bool Approved { get; init; }
}
