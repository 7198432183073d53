namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>A named set of permissions that role assignments hand to principals.</summary>
public sealed record Role
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required Permission Permissions { get; init; }
    public bool IsBuiltIn { get; init; }

    /// <summary>
    /// NormalizeId adds this prefix, and every built-in id starts with it.
    /// </summary>
    private const string Prefix = "role-";

    /// <summary>The roles every install starts with; the store seeds them and keeps them read-only.</summary>
    public static IReadOnlyList<Role> BuiltIn { get; } =
    [
        new Role
        {
            // All is -1, so every bit is set, including permissions added to the enum later.
            Id = "role-owner", Name = "Owner", IsBuiltIn = true,
            Description = "Everything, including users, tokens and the cluster.",
            Permissions = Permission.All,
        },
        new Role
        {
            Id = "role-account", Name = "Account", IsBuiltIn = true,
            Description = "Runs the account's own sites, domains, certificates and tokens.",
            Permissions = Permission.ViewSites | Permission.ManageSites | Permission.DeploySites | Permission.ControlSites
                | Permission.ViewNodes | Permission.ViewAnalytics | Permission.ViewLogs
                | Permission.ManageDomains | Permission.ManageCertificates | Permission.ManageTokens,
        },
        new Role
        {
            Id = "role-deployer", Name = "Deployer", IsBuiltIn = true,
            Description = "Publishes bundles and starts or stops sites.",
            Permissions = Permission.ViewSites | Permission.DeploySites | Permission.ControlSites
                | Permission.ViewAnalytics | Permission.ViewLogs,
        },
        new Role
        {
            Id = "role-viewer", Name = "Viewer", IsBuiltIn = true,
            Description = "Reads sites, nodes, analytics, logs and the audit log.",
            Permissions = Permission.ViewSites | Permission.ViewNodes | Permission.ViewAnalytics
                | Permission.ViewLogs | Permission.ViewAudit,
        },
    ];

    /// <summary>Turns a short name such as <c>owner</c> or <c>Deployer</c> into a role id (<c>role-owner</c>).</summary>
    public static string NormalizeId(string value)
    {
        // Null, empty or whitespace-only input throws rather than yielding a bare "role-".
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Trimming and lower-casing come before the prefix check, so " Owner " and "ROLE-OWNER"
        // both give "role-owner".
        var id = value.Trim().ToLowerInvariant();
        // An id that already carries the prefix is kept as is, so normalizing twice changes
        // nothing. For example, "deployer" becomes "role-deployer".
        return id.StartsWith(Prefix, StringComparison.Ordinal) ? id : Prefix + id;
    }
}
