using System.Text.Json;

namespace Brabevex.Engine.Reason.Tools;

/// <summary>Per-account token management for MCP servers that require it.</summary>
public interface IAccountAuth
{
    /// <summary>
    /// Each call carries a session key so login state stays per session; the same email may sign in
    /// under separate sessions.
    /// </summary>
    AccountAuthStartResult StartLogin(string email, string sessionKey);
    AccountAuthVerifyResult Verify(string email, string token, string sessionKey);
    void Logout(string sessionKey);
}
