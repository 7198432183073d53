namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// A permission axis.
/// </summary>
[Flags]
public enum Permission : long
{
    /// <summary>No permission at all.</summary>
    None = 0,

    /// <summary>Read sites.</summary>
    ViewSites = 1L << 0,
    /// <summary>Create, edit, and delete sites.</summary>
    ManageSites = 1L << 1,
    /// <summary>Publish bundles.</summary>
    DeploySites = 1L << 2,
    /// <summary>Start and stop sites.</summary>
    ControlSites = 1L << 3,

    /// <summary>Read nodes.</summary>
    ViewNodes = 1L << 4,
    /// <summary>Edit node settings and labels.</summary>
    ManageNodes = 1L << 5,

    /// <summary>Read analytics.</summary>
    ViewAnalytics = 1L << 6,
    /// <summary>Read logs.</summary>
    ViewLogs = 1L << 7,

    /// <summary>Register domains and attach them to sites.</summary>
    ManageDomains = 1L << 8,
    /// <summary>Issue and trigger certificates.</summary>
    ManageCertificates = 1L << 9,

    /// <summary>Invite, suspend, and change roles of human users.</summary>
    ManageUsers = 1L << 10,
    /// <summary>Issue and revoke API tokens.</summary>
    ManageTokens = 1L << 11,

    /// <summary>Read the audit log.</summary>
    ViewAudit = 1L << 12,

    /// <summary>Cluster administration.</summary>
    ManageCluster = 1L << 13,

    /// <summary>Everything.</summary>
    All = -1L,
}

/// <summary>Where a principal comes from.</summary>
public enum PrincipalKind
{
    /// <summary>A seated human user.</summary>
    User,
    /// <summary>An API token.</summary>
    Token,
    /// <summary>A cluster-internal identity.</summary>
    System,
    /// <summary>Fleet administrator.</summary>
    Admin,
    /// <summary>An agent acting through an agent token.</summary>
    Agent,
}
