using Zaltaria.Core.Config;
using Zaltaria.Host.Api;

namespace Zaltaria.Host.Ui;

/// <summary>Unlocks the operator console with the local admin token (<c>config/admin.token</c>).</summary>
public sealed class AdminSession
{
    private readonly ZaltariaPaths _paths;

    public AdminSession(ZaltariaPaths paths)
    {
        _paths = paths;
    }

    public bool IsUnlocked { get; private set; }

    /// <summary>
    /// Returns null when the token file is missing; the unlock state is not touched.
    /// </summary>
    public Task<string?> TryLoadLocalTokenAsync() =>
        Task.FromResult(File.Exists(_paths.AdminTokenPath) ? ManagementApi.ReadAdminToken(_paths.AdminTokenPath) : null);

    public Task<bool> UnlockAsync(string token)
    {
        // A missing or empty token file means nothing unlocks, not even an empty token.
        var expected = File.Exists(_paths.AdminTokenPath) ? ManagementApi.ReadAdminToken(_paths.AdminTokenPath) : "";
        var presented = (token ?? "").Trim();
        // The presented token is trimmed and compared as UTF-8 bytes. A failed attempt clears an
        // earlier unlock.
        IsUnlocked = expected.Length > 0
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(presented), System.Text.Encoding.UTF8.GetBytes(expected));
        return Task.FromResult(IsUnlocked);
    }
}
