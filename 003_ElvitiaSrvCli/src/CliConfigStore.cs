using System.Text.Json;

namespace Elvitia.Srv.Cli;

/// <summary>
/// Keeps the saved login in <c>srv/config.json</c> under the user's application-data folder.
/// <c>SRV_SERVER</c> and <c>SRV_TOKEN</c> override what is saved, each on its own.
/// </summary>
public static class CliConfigStore
{
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// DoNotVerify yields the path even before the folder exists; Save creates the folder on first
    /// write.
    /// </summary>
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "srv", "config.json");

    public static CliConfig Load()
    {
        // A missing file, or a file holding JSON null, loads as an empty config rather than
        // failing.
        var saved = File.Exists(Path)
            ? JsonSerializer.Deserialize<CliConfig>(File.ReadAllText(Path), Json) ?? new CliConfig()
            : new CliConfig();
        // Each variable overrides its own field only when non-empty. An unset or empty variable
        // keeps the saved value, so the server can come from the file and the token from the
        // environment.
        return saved with
        {
            Server = Environment.GetEnvironmentVariable("SRV_SERVER") is { Length: > 0 } server ? server : saved.Server,
            Token = Environment.GetEnvironmentVariable("SRV_TOKEN") is { Length: > 0 } token ? token : saved.Token,
        };
    }

    public static void Save(CliConfig config)
    {
        // Path always has a directory part, so the null-forgiving operator holds.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(config, Json));
    }

    public static void Clear()
    {
        // Clearing when nothing is saved is a no-op.
        if (File.Exists(Path)) File.Delete(Path);
    }
}
