/*
 * Describes a mail-server workload for a site as an immutable record. It holds the mail domain and
 * hosted domain-to-account bindings, host name and DKIM selector. Mailbox, tokens and secrets
 * sources are given either as paths or as package id and hash pairs. It also holds the executable,
 * SMTP bind mode and ports, readiness path, startup timeout and instances per node. It derives
 * from SiteWorkload with Kind fixed to ElvitiaMail. The copy constructor, PrintMembers, Equals,
 * GetHashCode and ToString are written by hand, so HostedDomains is compared and hashed by content
 * through WorkloadEquality. ElvitiaMailPackageRoles tells from a notes string which of the three
 * roles a package plays.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

public sealed record ElvitiaMailWorkload : SiteWorkload
{
    /// <summary>
    /// Defaults apply whenever an initializer omits a property. A bare new ElvitiaMailWorkload()
    /// has empty strings, an empty HostedDomains array, selector "elvitia", bind "publicOnLead",
    /// SMTP port 25, readiness path "/health", a 30 second startup timeout and one instance per
    /// node.
    /// </summary>
    private readonly string _mailDomain = "";
    private readonly IReadOnlyList<MailDomainBinding> _hostedDomains = Array.Empty<MailDomainBinding>();
    private readonly string _hostname = string.Empty;
    private readonly string _dkimSelector = "elvitia";
    private readonly string _mailboxPath = string.Empty;
    private readonly string _tokensPath = string.Empty;
    private readonly string _secretsPath = string.Empty;
    private readonly string _mailboxPackageId = string.Empty;
    private readonly string _mailboxPackageHash = string.Empty;
    private readonly string _tokensPackageId = string.Empty;
    private readonly string _tokensPackageHash = string.Empty;
    private readonly string _secretsPackageId = string.Empty;
    private readonly string _secretsPackageHash = string.Empty;
    private readonly string _executablePath = string.Empty;
    private readonly string _smtpBind = "publicOnLead";
    private readonly int _smtpPort = 25;
    /// <summary>
    /// SubmissionPort and SmtpsPort have no initializer and stay 0 unless set.
    /// </summary>
    private readonly int _submissionPort;
    private readonly int _smtpsPort;
    private readonly string _readinessPath = "/health";
    private readonly TimeSpan _startupTimeout = TimeSpan.FromSeconds(30);
    private readonly int _instancesPerNode = 1;

    /// <summary>
    /// Runs for with-expressions and cloning, and replaces the generated copy constructor, so every
    /// field must be copied here by hand. A field added to the class must also be added here, in
    /// PrintMembers, Equals and GetHashCode, or it will be dropped from copies or ignored in
    /// comparisons. HostedDomains is assigned by reference, so the copy shares the same list
    /// instance.
    /// </summary>
    private ElvitiaMailWorkload(ElvitiaMailWorkload original) : base(original)
    {
        _mailDomain = original._mailDomain;
        _hostedDomains = original._hostedDomains;
        _hostname = original._hostname;
        _dkimSelector = original._dkimSelector;
        _mailboxPath = original._mailboxPath;
        _tokensPath = original._tokensPath;
        _secretsPath = original._secretsPath;
        _mailboxPackageId = original._mailboxPackageId;
        _mailboxPackageHash = original._mailboxPackageHash;
        _tokensPackageId = original._tokensPackageId;
        _tokensPackageHash = original._tokensPackageHash;
        _secretsPackageId = original._secretsPackageId;
        _secretsPackageHash = original._secretsPackageHash;
        _executablePath = original._executablePath;
        _smtpBind = original._smtpBind;
        _smtpPort = original._smtpPort;
        _submissionPort = original._submissionPort;
        _smtpsPort = original._smtpsPort;
        _readinessPath = original._readinessPath;
        _startupTimeout = original._startupTimeout;
        _instancesPerNode = original._instancesPerNode;
    }

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, so this restores
    /// construction through object initializers.
    /// </summary>
    public ElvitiaMailWorkload()
    {
    }

    /// <summary>
    /// Computed from the type rather than stored, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public override WorkloadKind Kind => WorkloadKind.ElvitiaMail;

    public string MailDomain { get => _mailDomain; init => _mailDomain = value; }

    public IReadOnlyList<MailDomainBinding> HostedDomains { get => _hostedDomains; init => _hostedDomains = value; }

    public string Hostname { get => _hostname; init => _hostname = value; }

    public string DkimSelector { get => _dkimSelector; init => _dkimSelector = value; }

    public string MailboxPath { get => _mailboxPath; init => _mailboxPath = value; }
    public string TokensPath { get => _tokensPath; init => _tokensPath = value; }
    public string SecretsPath { get => _secretsPath; init => _secretsPath = value; }

    public string MailboxPackageId { get => _mailboxPackageId; init => _mailboxPackageId = value; }

    public string MailboxPackageHash { get => _mailboxPackageHash; init => _mailboxPackageHash = value; }
    public string TokensPackageId { get => _tokensPackageId; init => _tokensPackageId = value; }
    public string TokensPackageHash { get => _tokensPackageHash; init => _tokensPackageHash = value; }
    public string SecretsPackageId { get => _secretsPackageId; init => _secretsPackageId = value; }
    public string SecretsPackageHash { get => _secretsPackageHash; init => _secretsPackageHash = value; }

    public string ExecutablePath { get => _executablePath; init => _executablePath = value; }

    public string SmtpBind { get => _smtpBind; init => _smtpBind = value; }

    public int SmtpPort { get => _smtpPort; init => _smtpPort = value; }

    public int SubmissionPort { get => _submissionPort; init => _submissionPort = value; }
    public int SmtpsPort { get => _smtpsPort; init => _smtpsPort = value; }

    public string ReadinessPath { get => _readinessPath; init => _readinessPath = value; }
    public TimeSpan StartupTimeout { get => _startupTimeout; init => _startupTimeout = value; }
    public int InstancesPerNode { get => _instancesPerNode; init => _instancesPerNode = value; }

    /// <summary>
    /// True when at least one of the three package ids is non-empty, and the hashes are not
    /// consulted. For example, setting only TokensPackageId to "t1" gives true. All three ids empty
    /// gives false even with paths set. Because it is derived, it is excluded from JSON and from
    /// Equals and GetHashCode.
    /// </summary>
    [JsonIgnore]
    public bool UsesPackages =>
        !string.IsNullOrEmpty(MailboxPackageId) ||
        !string.IsNullOrEmpty(TokensPackageId) ||
        !string.IsNullOrEmpty(SecretsPackageId);

    // Record printing/equality would otherwise compare HostedDomains by reference only; manual
    // members keep the documented structural equality invariant.
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base writes its own members first and returns true if it wrote any. In that case a
        // comma separates them from this type's members.
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("MailDomain = "); builder.Append(MailDomain);
        builder.Append(", HostedDomains = "); builder.Append(HostedDomains);
        builder.Append(", Hostname = "); builder.Append(Hostname);
        builder.Append(", DkimSelector = "); builder.Append(DkimSelector);
        builder.Append(", MailboxPath = "); builder.Append(MailboxPath);
        builder.Append(", TokensPath = "); builder.Append(TokensPath);
        builder.Append(", SecretsPath = "); builder.Append(SecretsPath);
        builder.Append(", MailboxPackageId = "); builder.Append(MailboxPackageId);
        builder.Append(", MailboxPackageHash = "); builder.Append(MailboxPackageHash);
        builder.Append(", TokensPackageId = "); builder.Append(TokensPackageId);
        builder.Append(", TokensPackageHash = "); builder.Append(TokensPackageHash);
        builder.Append(", SecretsPackageId = "); builder.Append(SecretsPackageId);
        builder.Append(", SecretsPackageHash = "); builder.Append(SecretsPackageHash);
        builder.Append(", ExecutablePath = "); builder.Append(ExecutablePath);
        builder.Append(", SmtpBind = "); builder.Append(SmtpBind);
        builder.Append(", SmtpPort = "); builder.Append(SmtpPort);
        builder.Append(", SubmissionPort = "); builder.Append(SubmissionPort);
        builder.Append(", SmtpsPort = "); builder.Append(SmtpsPort);
        builder.Append(", ReadinessPath = "); builder.Append(ReadinessPath);
        builder.Append(", StartupTimeout = "); builder.Append(StartupTimeout);
        builder.Append(", InstancesPerNode = "); builder.Append(InstancesPerNode);
        builder.Append(", UsesPackages = "); builder.Append(UsesPackages);
        return true;
    }

    /// <summary>
    /// Compares every stored property of this type: strings with ordinal, case-sensitive ==, and
    /// HostedDomains element by element in order. The same bindings in a different order are
    /// therefore unequal. Scalar checks come first, so the list is scanned only when everything
    /// else already matches.
    /// </summary>
    public bool Equals(ElvitiaMailWorkload? other) =>
        other is not null &&
        MailDomain == other.MailDomain &&
        Hostname == other.Hostname && DkimSelector == other.DkimSelector &&
        MailboxPath == other.MailboxPath && TokensPath == other.TokensPath && SecretsPath == other.SecretsPath &&
        MailboxPackageId == other.MailboxPackageId && MailboxPackageHash == other.MailboxPackageHash &&
        TokensPackageId == other.TokensPackageId && TokensPackageHash == other.TokensPackageHash &&
        SecretsPackageId == other.SecretsPackageId && SecretsPackageHash == other.SecretsPackageHash &&
        ExecutablePath == other.ExecutablePath && SmtpBind == other.SmtpBind && SmtpPort == other.SmtpPort &&
        SubmissionPort == other.SubmissionPort && SmtpsPort == other.SmtpsPort &&
        ReadinessPath == other.ReadinessPath && StartupTimeout == other.StartupTimeout &&
        InstancesPerNode == other.InstancesPerNode && WorkloadEquality.SequenceEqual(HostedDomains, other.HostedDomains);

    /// <summary>
    /// Hashes the same properties Equals compares, then each hosted domain in order, which keeps
    /// equal workloads at equal hashes. A property added to Equals must be added here too.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(MailDomain);
        hash.Add(Hostname);
        hash.Add(DkimSelector);
        hash.Add(MailboxPath);
        hash.Add(TokensPath);
        hash.Add(SecretsPath);
        hash.Add(MailboxPackageId);
        hash.Add(MailboxPackageHash);
        hash.Add(TokensPackageId);
        hash.Add(TokensPackageHash);
        hash.Add(SecretsPackageId);
        hash.Add(SecretsPackageHash);
        hash.Add(ExecutablePath);
        hash.Add(SmtpBind);
        hash.Add(SmtpPort);
        hash.Add(SubmissionPort);
        hash.Add(SmtpsPort);
        hash.Add(ReadinessPath);
        hash.Add(StartupTimeout);
        hash.Add(InstancesPerNode);
        foreach (var d in HostedDomains) hash.Add(d);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Gives the standard record layout, for example "ElvitiaMailWorkload { MailDomain = ..., ...
    /// }". The trailing space always appears because PrintMembers here always returns true.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(ElvitiaMailWorkload));
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}

/// <summary>
/// Pairs a hosted domain with an account id, and both are required. The binding list comparison
/// relies on this record's generated value equality, so bindings that differ only in letter case
/// are unequal.
/// </summary>
public sealed record MailDomainBinding
{
    public required string Domain { get; init; }
    public required string AccountId { get; init; }
}

/// <summary>
/// Classifies a package into the mailbox, tokens or secrets role by its notes string.
/// </summary>
public static class ElvitiaMailPackageRoles
{
    public const string Mailbox = "mailbox";
    public const string Tokens = "tokens";
    public const string Secrets = "secrets";

    /// <summary>
    /// A match is the bare role name, or the role name followed by a colon, ignoring case.
    /// "Mailbox" and "MAILBOX:primary" match, but "mailboxes" does not. Null matches nothing,
    /// because the null-conditional StartsWith yields null, which is not true.
    /// </summary>
    public static bool IsMailbox(string? notes) => string.Equals(notes, Mailbox, StringComparison.OrdinalIgnoreCase) || notes?.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase) == true;
    public static bool IsTokens(string? notes) => string.Equals(notes, Tokens, StringComparison.OrdinalIgnoreCase) || notes?.StartsWith("tokens:", StringComparison.OrdinalIgnoreCase) == true;
    public static bool IsSecrets(string? notes) => string.Equals(notes, Secrets, StringComparison.OrdinalIgnoreCase) || notes?.StartsWith("secrets:", StringComparison.OrdinalIgnoreCase) == true;
}
