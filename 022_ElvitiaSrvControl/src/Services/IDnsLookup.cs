using System.Net;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Test-mockable DNS lookup abstraction for the wizard's host detection.
/// Behind an interface so unit tests don't actually resolve names.
/// </summary>
public interface IDnsLookup
{
    /// <summary>
    /// Reverse PTR lookup; one address may have several names.
    /// </summary>
    Task<IReadOnlyList<string>> LookupPtrAsync(IPAddress address, CancellationToken cancellationToken = default);
    /// <summary>
    /// Forward lookup of a name's addresses.
    /// </summary>
    Task<IReadOnlyList<IPAddress>> LookupForwardAsync(string name, CancellationToken cancellationToken = default);
}
