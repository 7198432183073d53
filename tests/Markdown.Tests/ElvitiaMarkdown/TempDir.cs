namespace Markdown.Tests.ElvitiaMarkdown;

/// <summary>A scratch folder deleted after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dmd-test-").FullName;

    public string File(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Creates any subfolders in the relative path, so a name like "docs/note.md" works without
        // setup.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
