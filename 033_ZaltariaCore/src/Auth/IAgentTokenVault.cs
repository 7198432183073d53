namespace Zaltaria.Core.Auth;

/// <summary>Storage of plaintext agent tokens, keyed by agent id.</summary>
public interface IAgentTokenVault
{
    /// <summary>
    /// Holds plaintext, unlike TokenHasher output, because the token must be recoverable for the
    /// agent.
    /// </summary>
    void Set(string agentId, string plaintextToken);

    /// <summary>Returns the stored token, or null if none is stored.</summary>
    string? TryGet(string agentId);

    void Remove(string agentId);

    bool Has(string agentId);
}
