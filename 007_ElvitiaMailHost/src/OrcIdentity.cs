/*
 * Carries the verified login result: principal, account, role and client key.
 */
namespace Elvitia.Mail.Host;

public sealed record OrcIdentity(string Principal, string? AccountId, string Role, string ClientKey);
