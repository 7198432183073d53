// Stand-in for the Orc sign-in/orchestrator service (an outside server): the local file that
// keeps its users, issued client keys and the secret keys of registered apps and hosts.
using System.Security.Cryptography;
using System.Text.Json;

namespace OrcStandIn;

public sealed class OrcStore
{
    public sealed class UserRecord
    {
        public string Id { get; set; } = "";
        public string EmailOrPhone { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public int Role { get; set; }
    }

    public sealed class ClientKeyRecord
    {
        public string Key { get; set; } = "";
        /// <summary>The signed-in user, or null for a key minted from a secret key.</summary>
        public string? UserId { get; set; }
        public string AccountId { get; set; } = "";
        public string? IssuingAppId { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    public sealed class SecretKeyRecord
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string AccountId { get; set; } = "";
    }

    public sealed class State
    {
        public List<UserRecord> Users { get; set; } = new();
        public List<ClientKeyRecord> ClientKeys { get; set; } = new();
        public List<SecretKeyRecord> SecretKeys { get; set; } = new();
        /// <summary>The skills every host must have, each a SkillInfo in protobuf JSON.</summary>
        public List<JsonElement> RequiredSkills { get; set; } = new();
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _path;
    private readonly State _state;

    public OrcStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "orc-standin.json");
        _state = File.Exists(_path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(_path), Json) ?? new State()
            : new State();
    }

    public static string NewKey() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>The user signed in with this address; the first sign-in creates the user and its own account.</summary>
    public UserRecord GetOrCreateUser(string emailOrPhone)
    {
        lock (_gate)
        {
            var user = _state.Users.FirstOrDefault(u => string.Equals(u.EmailOrPhone, emailOrPhone, StringComparison.OrdinalIgnoreCase));
            if (user is not null) return user;
            user = new UserRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                EmailOrPhone = emailOrPhone,
                AccountId = Guid.NewGuid().ToString("N"),
                AccountName = emailOrPhone,
                Role = 2, // owner of the account made for it
            };
            _state.Users.Add(user);
            Save();
            return user;
        }
    }

    public UserRecord? FindUser(string? id)
    {
        lock (_gate) return _state.Users.FirstOrDefault(u => u.Id == id);
    }

    public ClientKeyRecord IssueClientKey(string? userId, string accountId, string? issuingAppId, TimeSpan lifetime)
    {
        lock (_gate)
        {
            var record = new ClientKeyRecord
            {
                Key = NewKey(),
                UserId = userId,
                AccountId = accountId,
                IssuingAppId = issuingAppId,
                ExpiresUtc = DateTime.UtcNow + lifetime,
            };
            _state.ClientKeys.Add(record);
            Save();
            return record;
        }
    }

    /// <summary>The record of an issued, unexpired client key.</summary>
    public ClientKeyRecord? FindClientKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        lock (_gate)
            return _state.ClientKeys.FirstOrDefault(k => k.Key == key && k.ExpiresUtc > DateTime.UtcNow);
    }

    public SecretKeyRecord? FindSecretKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        lock (_gate) return _state.SecretKeys.FirstOrDefault(s => s.Key == key);
    }

    /// <summary>The app or host registered last under this name.</summary>
    public SecretKeyRecord? FindSecretKeyByName(string name)
    {
        lock (_gate) return _state.SecretKeys.LastOrDefault(s => s.Name == name);
    }

    public List<string> RequiredSkills()
    {
        lock (_gate) return _state.RequiredSkills.Select(s => s.GetRawText()).ToList();
    }

    public SecretKeyRecord AddSecretKey(string name)
    {
        lock (_gate)
        {
            var record = new SecretKeyRecord { Key = NewKey(), Name = name, AccountId = Guid.NewGuid().ToString("N") };
            _state.SecretKeys.Add(record);
            Save();
            return record;
        }
    }

    private void Save()
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
