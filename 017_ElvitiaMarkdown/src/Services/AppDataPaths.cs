namespace Elvitia.Markdown.Services;

/// <summary>Where the editor keeps its own small state files.</summary>
internal static class AppDataPaths
{
    /// <summary>
    /// The Create option makes the local application data folder if it is missing. Files live in
    /// its Elvitia.Markdown subfolder.
    /// </summary>
    public static string For(string fileName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Elvitia.Markdown",
            fileName);

    /// <summary>
    /// A missing file, an I/O or access error, or malformed JSON yields null. Other exceptions
    /// reach the caller.
    /// </summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the parent folder if needed and replaces any existing file. Write errors reach the
    /// caller.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(value));
    }
}
