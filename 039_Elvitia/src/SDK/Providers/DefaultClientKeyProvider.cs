using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;

namespace Elvitia.SDK.Providers;

/// <summary>
/// Returns the process-wide <see cref="ElvitiaStaticSettings.ClientKey"/>, read on every call so a
/// later sign-in or sign-out is seen.
/// </summary>
public sealed class DefaultClientKeyProvider : IClientKeyProvider
{
    public string? GetClientKey() => ElvitiaStaticSettings.ClientKey;
}
