namespace Elvitia.SDK.Interfaces.Authentication;

/// <summary>
/// Provides access to the client key so each client can provide its own key for dynamic key based authentication. 
/// </summary>
/// <note>This provider should be as light as possible and return the current key.</note>
public interface IClientKeyProvider
{
    /// <summary>
    /// Returns the current client key.
    /// </summary>
    /// <returns>The current client key as a string. Returns null if none available.</returns>
    string? GetClientKey();
}
