using System.Text.Json;
using Zaltaria.Core.Config;

namespace Zaltaria.Core.Auth;

/// <summary>
///     Stores the plaintext bearer token for each enrolled agent in a JSON file in the host's
///     config folder, so it can be read back after enrollment.
/// </summary>
public sealed class AgentTokenVault : IAgentTokenVault
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ZaltariaPaths _paths;
    private readonly object _gate = new();

    public AgentTokenVault(ZaltariaPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Adds or replaces an agent's token with a read-modify-write under the lock, so concurrent
    /// calls don't lose each other's updates.
    /// </summary>
    public void Set(string agentId, string plaintextToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintextToken);

        lock (_gate)
        {
            var doc = LoadUnlocked();
            doc.Tokens[agentId] = plaintextToken;
            SaveUnlocked(doc);
        }
    }

    /// <summary>Plaintext bearer for <paramref name="agentId" />, or null if none is stored.</summary>
    public string? TryGet(string agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return null;
        }

        lock (_gate)
        {
            // Every lookup rereads the file, so external edits are seen without a restart.
            try
            {
                return LoadUnlocked().Tokens.TryGetValue(agentId, out var token) ? token : null;
            }
            catch
            {
                // An unreadable file reads as no token for this lookup.
                return null;
            }
        }
    }

    public void Remove(string agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return;
        }

        lock (_gate)
        {
            var doc = LoadUnlocked();
            // The file is rewritten only when something was actually removed.
            if (doc.Tokens.Remove(agentId))
            {
                SaveUnlocked(doc);
            }
        }
    }

    public bool Has(string agentId)
    {
        return !string.IsNullOrEmpty(TryGet(agentId));
    }

    private AgentTokenFile LoadUnlocked()
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        if (!File.Exists(_paths.AgentTokensPath))
        {
            return new AgentTokenFile();
        }

        var json = File.ReadAllText(_paths.AgentTokensPath);
        // A missing or empty file loads as no tokens. An unreadable file throws, so a following
        // Set or Remove does not replace the stored tokens.
        return string.IsNullOrWhiteSpace(json)
            ? new AgentTokenFile()
            : JsonSerializer.Deserialize<AgentTokenFile>(json, JsonOptions) ?? new AgentTokenFile();
    }

    private void SaveUnlocked(AgentTokenFile doc)
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        var tmp = _paths.AgentTokensPath + ".tmp";
        var json = JsonSerializer.Serialize(doc, JsonOptions);
        // Writing to a temp file and then moving it means readers never see a half-written file.
        File.WriteAllText(tmp, json);
        File.Move(tmp, _paths.AgentTokensPath, overwrite: true);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Owner read/write only (0600), applied after the move because the new file gets
                // default permissions.
                File.SetUnixFileMode(
                    _paths.AgentTokensPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // best-effort on non-POSIX filesystems
            }
        }
    }

    private sealed class AgentTokenFile
    {
        /// <summary>
        /// Agent ids compare case-sensitively.
        /// </summary>
        public Dictionary<string, string> Tokens { get; set; } = new(StringComparer.Ordinal);
    }
}
