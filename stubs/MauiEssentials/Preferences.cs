// Stand-in for Microsoft.Maui.Storage.Preferences (.NET MAUI Essentials): the values live in a
// JSON settings file (MAUI_PREFERENCES_FILE, else preferences.json in the app data folder).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Maui.Storage;

public interface IPreferences
{
    T Get<T>(string key, T defaultValue);
    void Set<T>(string key, T value);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new FilePreferences(
        Environment.GetEnvironmentVariable("MAUI_PREFERENCES_FILE")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Elvitia.Markdown", "preferences.json"));
}

internal sealed class FilePreferences(string file) : IPreferences
{
    private readonly object _lock = new();

    /// <summary>
    /// Any JSON-serializable T works here, unlike MAUI, which supports only primitive types,
    /// strings and dates.
    /// </summary>
    public T Get<T>(string key, T defaultValue)
    {
        lock (_lock)
        {
            var node = Load()[key];
            if (node is null) return defaultValue;
            try { return node.Deserialize<T>() ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            var all = Load();
            all[key] = JsonSerializer.SerializeToNode(value);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, all.ToJsonString());
        }
    }

    private JsonObject Load()
    {
        try
        {
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
