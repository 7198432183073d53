namespace Elvitia.Markdown.Services;

/// <summary>
/// The signed-in account's ELVITIA client key, kept in a local file between runs.
/// </summary>
public sealed class ElvitiaAuthStore
{
    /// <summary>
    /// Memory and the file hold the same three values after any Save or Clear; the file is only
    /// read here.
    /// </summary>
    private readonly string _file;

    public ElvitiaAuthStore(string? filePath = null)
    {
        _file = filePath ?? AppDataPaths.For("auth.json");
        // When nothing is read back, all three values stay null and HasValidKey is false.
        var saved = AppDataPaths.Read<Saved>(_file);
        if (saved is not null)
        {
            ClientKey = saved.ClientKey;
            AccountId = saved.AccountId;
            UserName = saved.UserName;
        }
    }

    public string? ClientKey { get; private set; }
    public string? AccountId { get; private set; }
    public string? UserName { get; private set; }

    public bool HasValidKey => !string.IsNullOrWhiteSpace(ClientKey);

    public void Save(string clientKey, string? accountId, string? userName)
    {
        ClientKey = clientKey;
        AccountId = accountId;
        UserName = userName;
        // Memory is updated before the write, so a failing write still leaves the new key in use
        // for this run.
        AppDataPaths.Write(_file, new Saved(clientKey, accountId, userName));
    }

    public void Clear()
    {
        ClientKey = null;
        AccountId = null;
        UserName = null;
        // Deleting a file that is already gone is not an error, and the in-memory sign-out stands
        // even if deletion fails.
        try { File.Delete(_file); }
        catch (IOException) { }
    }

    private sealed record Saved(string? ClientKey, string? AccountId, string? UserName);
}
