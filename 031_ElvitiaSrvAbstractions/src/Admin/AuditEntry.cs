namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// One immutable audit log row — every administrative action against the orchestrator
/// (creating an alias, rotating a verification token, deleting a site, etc.) gets one of these.
/// </summary>
public sealed record AuditEntry
{
    /// <summary>Stable id.</summary>
    public required string Id { get; init; }

    /// <summary>Orchestrator wall-clock time of the action.</summary>
    public required DateTimeOffset TimestampUtc { get; init; }

    /// <summary>Which kind of principal performed it (user, admin, system).</summary>
    public required PrincipalKind ActorKind { get; init; }

    /// <summary>Orchestrator-internal id of the actor.</summary>
    public required string ActorId { get; init; }

    /// <summary>Display name of the actor at the time, snapshotted so renames don't rewrite history.</summary>
    public string? ActorName { get; init; }

    /// <summary>Verb identifying the operation, e.g. <c>site.alias.add</c>, <c>node.approve</c>.</summary>
    public required string Action { get; init; }

    /// <summary>The kind of thing the action targeted, e.g. <c>site</c>, <c>node</c>, <c>domain</c>.</summary>
    public string? TargetKind { get; init; }

    /// <summary>Id of the targeted entity (or <c>null</c> for actions with no specific target).</summary>
    public string? TargetId { get; init; }

    /// <summary>True when the action succeeded. False rows carry the failure reason in <see cref="Detail"/>.</summary>
    public bool Succeeded { get; init; } = true;

    /// <summary>Free-form JSON or human-readable context (params redacted of secrets).</summary>
    public string? Detail { get; init; }
}

// PrincipalKind: built copy in Permission.cs (members of both copies joined there).
