/*
 * Handles two-step sign-in against ORC: SendCodeAsync asks ORC to deliver a code, and
 * VerifyCodeAsync checks it and builds an OrcIdentity. Connection settings live in
 * ElvitiaStaticSettings rather than in this class, so FromEnvironment writes them there before any
 * client is created. Each call builds a fresh auth client from AuthClientFactory. The static role
 * helpers read the Role string that VerifyCodeAsync puts into OrcIdentity.
 */
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;

namespace Elvitia.Mail.Host;

public sealed class OrcLogin : IOrcLogin
{
    /// <summary>
    /// Used when no app id, or only whitespace, is supplied.
    /// </summary>
    private const string DefaultAppId = "your-app-id";

    private readonly string _appId;
    private readonly string? _secretKey;

    public OrcLogin(string? appId = null, string? secretKey = null)
    {
        // Both values are trimmed, and a blank secret becomes null so VerifyCodeAsync can leave
        // the request field unset.
        _appId = string.IsNullOrWhiteSpace(appId) ? DefaultAppId : appId.Trim();
        _secretKey = string.IsNullOrWhiteSpace(secretKey) ? null : secretKey.Trim();
    }

    /// <summary>
    /// ORC host, port, SSL and secret key are written to ElvitiaStaticSettings before construction.
    /// Here the ELVITIA_* name wins over the Elvitia__* name.
    /// </summary>
    public static OrcLogin FromEnvironment()
    {
        // Must run before construction because clients read the static settings when they are
        // created.
        ApplyOrcSettingsFromEnvironment();
        return new(
            FirstEnv("ELVITIA_APP_ID", "Elvitia__AppId") ?? DefaultAppId,
            FirstEnv("ELVITIA_SECRET_KEY", "Elvitia__SecretKey"));
    }

    public async Task SendCodeAsync(string emailOrPhone, CancellationToken cancellationToken = default)
    {
        // Whitespace-only input is rejected before any network call.
        var address = RequireAddress(emailOrPhone);
        var client = new AuthClientFactory().Create();
        var response = await client.SendAuthCodeAsync(
                new Elvitia.Protos.V1.SendAuthCodeRequest { EmailOrPhone = address },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A failure with a blank ErrorMessage gets a generic message instead.
        if (!response.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? "ORC could not send a verification code."
                : response.ErrorMessage);
    }

    public async Task<OrcIdentity> VerifyCodeAsync(string emailOrPhone, string code, CancellationToken cancellationToken = default)
    {
        var address = RequireAddress(emailOrPhone);
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Enter the verification code.");

        var request = new Elvitia.Protos.V1.ValidateAuthCodeRequest
        {
            EmailOrPhone = address,
            AuthCode = code.Trim(),
            AppId = _appId
        };
        // The secret is only added when one was configured; otherwise the request field is left
        // unset.
        if (_secretKey is not null) request.SecretKey = _secretKey;

        var client = new AuthClientFactory().Create();
        var result = await client.ValidateAuthCodeAsync(request, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (!result.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "That verification code is not valid."
                : result.ErrorMessage);
        // Checked after Success because the key is needed both for the profile lookup below and in
        // the returned identity.
        if (string.IsNullOrWhiteSpace(result.ClientKey))
            throw new InvalidOperationException("ORC did not return a client key.");

        var role = RoleName(result.UserRole);
        var principal = address;
        var accountId = string.IsNullOrWhiteSpace(result.AccountId) ? null : result.AccountId.Trim();

        try
        {
            // A second client is built with the key just returned, so the profile request is made
            // as the newly verified user rather than with the factory's default key.
            var authed = await new AuthClientFactory(new FixedClientKey(result.ClientKey))
                .Create()
                .GetAuthenticatedUserAsync()
                .ConfigureAwait(false);
            if (authed.User is not null)
            {
                if (!string.IsNullOrWhiteSpace(authed.User.EmailAddress))
                    principal = authed.User.EmailAddress.Trim();
                else if (!string.IsNullOrWhiteSpace(authed.User.Id))
                    principal = authed.User.Id.Trim();
                // A role from the profile replaces the one from validation.
                role = RoleName(authed.User.Role);
            }
        }
        catch
        {
            // The validated token identifies the account; profile enrichment is useful
            // but not required for login.
        }

        // A UserName containing '@' overrides everything before it. For example, with address
        // "+15550100", profile email "a@x" and UserName "b@y", the principal becomes "b@y".
        if (!string.IsNullOrWhiteSpace(result.UserName) && result.UserName.Contains('@', StringComparison.Ordinal))
            principal = result.UserName.Trim();

        return new OrcIdentity(principal, accountId, role, result.ClientKey);
    }

    public static bool IsAdminRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role)) return false;
        // RoleName uses Enum.ToString, which gives the member name for defined values and the
        // number as a string for undefined ones, so both forms are matched.
        return role.Equals("Admin", StringComparison.OrdinalIgnoreCase)
            || role.Equals("UserRolesAdmin", StringComparison.OrdinalIgnoreCase)
            || role.Equals("3", StringComparison.Ordinal);
    }

    public static bool IsOwnerRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role)) return false;
        return role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
            || role.Equals("UserRolesOwner", StringComparison.OrdinalIgnoreCase)
            || role.Equals("2", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for either the admin or the owner matches.
    /// </summary>
    public static bool IsConsoleRole(string? role)
        => IsAdminRole(role) || IsOwnerRole(role);

    private static string RoleName(Elvitia.Protos.V1.UserRoles role)
        => role.ToString();

    private static string RequireAddress(string emailOrPhone)
    {
        if (string.IsNullOrWhiteSpace(emailOrPhone))
            throw new InvalidOperationException("Enter an email address or phone number.");
        return emailOrPhone.Trim();
    }

    /// <summary>
    /// Host, port and SSL prefer the Elvitia__* name. A non-numeric or non-positive port and an
    /// unparsable SSL flag leave the current setting unchanged.
    /// </summary>
    private static void ApplyOrcSettingsFromEnvironment()
    {
        // Unlike FromEnvironment, these look up the Elvitia__* name first. FirstEnv returns the
        // first non-blank value in argument order.
        var host = FirstEnv("Elvitia__OrcIpAddressOrDomain", "ELVITIA_ORC_HOST");
        var port = FirstEnv("Elvitia__OrcPort", "ELVITIA_ORC_PORT");
        var ssl = FirstEnv("Elvitia__OrcUseSSL", "ELVITIA_ORC_USE_SSL");

        if (!string.IsNullOrWhiteSpace(host)) ElvitiaStaticSettings.OrcIpAddressOrDomain = host;
        // TryParse fails on null, so an unset variable also leaves the setting alone.
        if (int.TryParse(port, out var parsedPort) && parsedPort > 0) ElvitiaStaticSettings.OrcPort = parsedPort;
        if (bool.TryParse(ssl, out var parsedSsl)) ElvitiaStaticSettings.OrcUseSSL = parsedSsl;

        var secretKey = FirstEnv("ELVITIA_SECRET_KEY", "Elvitia__SecretKey");
        // The secret also goes into the static settings, with ELVITIA_SECRET_KEY taking
        // precedence.
        if (!string.IsNullOrWhiteSpace(secretKey)) ElvitiaStaticSettings.SecretKey = secretKey;
    }

    private static string? FirstEnv(params string[] names)
    {
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // A blank variable is skipped, so a later name can still supply the value.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Returns the same key on every call, pinning one client to a single user's key.
    /// </summary>
    private sealed class FixedClientKey(string key) : IClientKeyProvider
    {
        public string GetClientKey() => key;
    }
}
