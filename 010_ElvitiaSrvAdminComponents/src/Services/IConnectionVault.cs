namespace Elvitia.Srv.Admin.Components.Services;

/// <summary>
/// A small, provider-agnostic secret store keyed by string.
/// </summary>
public interface IConnectionVault
{
    /// <summary>The stored value, or null when absent.</summary>
    Task<string?> GetAsync(string key);

    /// <summary>Store/replace a value.</summary>
    Task SetAsync(string key, string value);

    /// <summary>Remove a value.</summary>
    void Remove(string key);
}

/// <summary>A tenant connection — server + token.</summary>
public interface IConnectionSource
{
    /// <summary>
    /// Callers should read this before Server and Token, because both of those are nullable.
    /// </summary>
    bool IsConnected { get; }
    string? Server { get; }
    string? Token { get; }
}
