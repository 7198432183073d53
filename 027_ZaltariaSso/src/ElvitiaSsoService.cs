/*
 * Signs a user in through a two-step code flow against the Orc auth service, then keeps the
 * resulting session in the shared store and mirrors its client key into
 * ElvitiaStaticSettings.ClientKey. SendCodeAsync delivers the code first; SignInAsync validates
 * it, builds and saves the session, then tries to fill in user id, name and role from the
 * authenticated-user call. EnsureProfileAsync repeats that fill-in for a stored session that still
 * lacks them. SignOut clears both the store and the static key. SameCompanyAsync decides whether
 * another client key belongs to the host's account.
 */
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;
using Zaltaria.Abstractions.Desktop;
using Microsoft.Extensions.Configuration;

namespace Zaltaria.Sso;

/// <summary>
/// Orc send-code / validate-code sign-in for the ZALTARIA host UI.
/// </summary>
public sealed class ElvitiaSsoService(
    AuthClientFactory auth,
    ElvitiaSessionStore store,
    IConfiguration config)
{
    /// <summary>
    /// Reading Current also re-copies a valid session's key into the static settings, so the static
    /// key follows whatever session the store holds.
    /// </summary>
    public ElvitiaSession? Current
    {
        get
        {
            var s = store.Load();
            if (s is not null && s.IsValid)
                ElvitiaStaticSettings.ClientKey = s.ClientKey;
            return s;
        }
    }

    public bool IsSignedIn => Current is { IsValid: true };

    /// <summary>ZALTARIA Orc app id.</summary>
    public string AppId =>
        config["Elvitia:AppId"]
        ?? Environment.GetEnvironmentVariable("ZALTARIA_ORC_APP_ID")
        ?? "";

    public async Task SendCodeAsync(string emailOrPhone, CancellationToken ct = default)
    {
        var client = auth.Create();
        var response = await client.SendAuthCodeAsync(new SendAuthCodeRequest
        {
            EmailOrPhone = emailOrPhone.Trim(),
        }, cancellationToken: ct).ConfigureAwait(false);

        if (!response.Success)
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(response.ErrorMessage)
                    ? "ORC could not send a verification code."
                    : response.ErrorMessage);
    }

    public async Task SignInAsync(string emailOrPhone, string code, CancellationToken ct = default)
    {
        // AppId comes from Elvitia:AppId, then the ZALTARIA_ORC_APP_ID environment variable, and
        // otherwise the empty string, which is rejected here before any network call.
        var appId = AppId;
        if (string.IsNullOrWhiteSpace(appId))
            throw new InvalidOperationException("Set Elvitia:AppId (ZALTARIA Orc app) before signing in.");

        var client = auth.Create();
        var response = await client.ValidateAuthCodeAsync(new ValidateAuthCodeRequest
        {
            EmailOrPhone = emailOrPhone.Trim(),
            AuthCode = code.Trim(),
            AppId = appId,
            SecretKey = ElvitiaStaticSettings.SecretKey ?? "",
        }, cancellationToken: ct).ConfigureAwait(false);

        if (!response.Success)
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(response.ErrorMessage)
                    ? "That verification code is not valid."
                    : response.ErrorMessage);

        // A successful reply is still refused without both values, because a session lacking
        // either would never pass IsValid.
        if (string.IsNullOrWhiteSpace(response.ClientKey) ||
            string.IsNullOrWhiteSpace(response.AccountId))
        {
            throw new InvalidOperationException("ORC did not return a client key and account id.");
        }

        // With no expiration in the reply the session lasts 30 days from now; otherwise the server
        // timestamp is converted to UTC.
        var expires = response.KeyExpiration is null
            ? DateTime.UtcNow.AddDays(30)
            : response.KeyExpiration.ToDateTime().ToUniversalTime();

        var session = new ElvitiaSession
        {
            ClientKey = response.ClientKey,
            AccountId = response.AccountId,
            AccountName = response.AccountName ?? "",
            UserName = response.UserName ?? "",
            UserRole = HostAccessRules.NormalizeRole(response.UserRole),
            ExpiresUtc = expires,
        };
        // The session is saved and its key published before the profile lookup. That lookup is
        // awaited but cannot fail the sign-in, since TryFillProfileAsync swallows every exception.
        store.Save(session);
        ElvitiaStaticSettings.ClientKey = response.ClientKey;

        await TryFillProfileAsync(session, ct).ConfigureAwait(false);
    }

    /// <summary>Fill in UserId / role when the current session lacks them.</summary>
    public async Task EnsureProfileAsync(CancellationToken ct = default)
    {
        var session = store.Load();
        if (session is null || !session.IsValid)
            return;
        // Returns early only when both UserId and UserRole are set; a blank UserName on its own
        // does not trigger a lookup.
        if (!string.IsNullOrWhiteSpace(session.UserId) && !string.IsNullOrWhiteSpace(session.UserRole))
            return;

        ElvitiaStaticSettings.ClientKey = session.ClientKey;
        await TryFillProfileAsync(session, ct).ConfigureAwait(false);
    }

    private async Task TryFillProfileAsync(ElvitiaSession session, CancellationToken ct)
    {
        try
        {
            var client = auth.Create();
            var profile = await client.GetAuthenticatedUserAsync(
                new GetAuthenticatedUserRequest(),
                cancellationToken: ct).ConfigureAwait(false);

            // A null profile or a blank user id leaves the session untouched. Role and name only
            // fill blanks and never overwrite values from the sign-in reply.
            if (profile?.User is null || string.IsNullOrWhiteSpace(profile.User.Id))
                return;

            session.UserId = profile.User.Id;
            if (string.IsNullOrWhiteSpace(session.UserRole))
                session.UserRole = HostAccessRules.NormalizeRole(profile.User.Role);
            if (string.IsNullOrWhiteSpace(session.UserName))
                session.UserName = profile.User.Name ?? "";
            // Saved only while this session is still the stored one, so a sign-out meanwhile
            // stays in effect.
            var stored = store.Load();
            // The match is by exact client key, so a newer sign-in with a different key also
            // discards this result.
            if (stored is null || !string.Equals(stored.ClientKey, session.ClientKey, StringComparison.Ordinal))
                return;
            store.Save(session);
        }
        catch
        {
            // Profile is optional at login.
        }
    }

    public void SignOut()
    {
        store.Clear();
        ElvitiaStaticSettings.ClientKey = null;
    }

    /// <summary>True when the viewer's client key belongs to the host's account.</summary>
    public async Task<bool> SameCompanyAsync(string viewerClientKey, CancellationToken ct = default)
    {
        var host = store.Load();
        if (host is null || !host.IsValid)
            return false;

        // An identical key is accepted without a server call; otherwise the viewer key is checked
        // against Orc using the secret key, and a missing secret yields false.
        if (string.Equals(host.ClientKey, viewerClientKey, StringComparison.Ordinal))
            return true;

        var secret = ElvitiaStaticSettings.SecretKey;
        if (string.IsNullOrWhiteSpace(secret))
            return false;

        var client = auth.Create();
        var response = await client.ValidateClientKeyAsync(new ValidateClientKeyRequest
        {
            ClientKey = viewerClientKey,
            SecretKey = secret,
        }, cancellationToken: ct).ConfigureAwait(false);

        // The viewer key must be valid and its account id must equal the host's AccountId exactly;
        // for example, host account A with viewer account B gives false even though the key is
        // valid.
        return response.IsValid &&
               !string.IsNullOrWhiteSpace(response.UserAccountId) &&
               string.Equals(response.UserAccountId, host.AccountId, StringComparison.Ordinal);
    }
}
