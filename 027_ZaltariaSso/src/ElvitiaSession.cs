/*
 * Holds one signed-in account's client key, identity and role, plus an expiry; the two permission
 * flags pass the stored role string to HostAccessRules.
 */
using System;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Sso;

public sealed class ElvitiaSession
{
    public string ClientKey { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserRole { get; set; } = "";
    public DateTimeOffset ExpiresUtc { get; set; }

    /// <summary>
    /// This is re-checked against the current UTC time on every read, so a stored session becomes
    /// invalid by itself once ExpiresUtc passes.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ClientKey) &&
        !string.IsNullOrWhiteSpace(AccountId) &&
        ExpiresUtc > DateTimeOffset.UtcNow;

    public bool CanManageHostAccess => HostAccessRules.CanManage(UserRole);

    public bool CanAlwaysRemote => HostAccessRules.CanAlwaysRemote(UserRole);
}
