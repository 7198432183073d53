using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;

namespace Elvitia.Markdown.Services;

/// <summary>
/// ELVITIA sign-in by one-time code through ORC. The client key ORC returns is kept in the
/// <see cref="ElvitiaAuthStore"/> and handed to the SDK for later calls.
/// </summary>
public sealed class OrcAuthService
{
    private readonly ElvitiaAuthStore _store;
    private readonly MarkdownAppOptions _options;

    public OrcAuthService(ElvitiaAuthStore store, MarkdownAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(options);
        _store = store;
        _options = options;
    }

    /// <summary>
    /// Signed in means a non-blank stored key; ORC is not asked.
    /// </summary>
    public bool IsSignedIn => _store.HasValidKey;

    /// <summary>
    /// Falls back to the account id when no user name was stored.
    /// </summary>
    public string? DisplayName => _store.UserName ?? _store.AccountId;

    public async Task SendAuthCodeAsync(string emailOrPhone, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(emailOrPhone))
            throw new InvalidOperationException("Enter your e-mail address or phone number.");
        // The address is trimmed here and again on verification, so stray spaces do not make the
        // two steps disagree.
        var response = await new AuthClientFactory().Create().SendAuthCodeAsync(
            new SendAuthCodeRequest { EmailOrPhone = emailOrPhone.Trim() }, cancellationToken: ct);
        if (!response.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? "ORC could not send a verification code."
                : response.ErrorMessage);
    }

    public async Task VerifyAuthCodeAsync(string emailOrPhone, string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(emailOrPhone) || string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Enter the verification code.");
        var result = await new AuthClientFactory().Create().ValidateAuthCodeAsync(new ValidateAuthCodeRequest
        {
            EmailOrPhone = emailOrPhone.Trim(),
            AuthCode = code.Trim(),
            AppId = _options.OrcAppId,
            SecretKey = ElvitiaStaticSettings.SecretKey ?? "",
        }, cancellationToken: ct);
        if (!result.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "That verification code is not valid."
                : result.ErrorMessage);
        // A success without a client key counts as failure, so sign-in never saves a blank key.
        if (string.IsNullOrWhiteSpace(result.ClientKey))
            throw new InvalidOperationException("ORC did not return a client key.");

        // Without a user name from ORC, the trimmed e-mail or phone entered becomes the display
        // name.
        _store.Save(result.ClientKey, result.AccountId, string.IsNullOrWhiteSpace(result.UserName) ? emailOrPhone.Trim() : result.UserName);
        // The store and the SDK get the same key, so IsSignedIn and later SDK calls agree.
        ElvitiaStaticSettings.ClientKey = result.ClientKey;
    }

    public void SignOut()
    {
        _store.Clear();
        // Clears the SDK's key as well as the stored one, so later calls stop using it.
        ElvitiaStaticSettings.ClientKey = string.Empty;
    }
}
