using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// What the control plane itself holds — and only that. A debug/verification READ, not
/// a data producer.
/// </summary>
public sealed record ClusterDebug
{
    /// <summary>
    /// Nullable, so a snapshot can have no lead report.
    /// </summary>
    public NodeReportReceipt? LastLeadReport { get; init; }
    public IReadOnlyList<NodeEnrollment> Enrollments { get; init; } = [];
    public IReadOnlyList<NodeDescriptor> Nodes { get; init; } = [];
    /// <summary>
    /// Ids only; match them against NodeEnrollment.Id in Enrollments.
    /// </summary>
    public IReadOnlyList<string> ApprovedEnrollmentIds { get; init; } = [];
    public long ConfigVersion { get; init; }
}
