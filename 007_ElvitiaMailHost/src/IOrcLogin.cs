/*
 * Declares two async calls: one sends a code to an email or phone, the other checks a code and
 * returns an OrcIdentity.
 */
namespace Elvitia.Mail.Host;

public interface IOrcLogin
{
    Task SendCodeAsync(string emailOrPhone, CancellationToken cancellationToken = default);
    Task<OrcIdentity> VerifyCodeAsync(string emailOrPhone, string code,
        CancellationToken cancellationToken = default);
}
