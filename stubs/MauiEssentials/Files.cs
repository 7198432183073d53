// Stand-in for Microsoft.Maui.Storage file types and pickers (.NET MAUI Essentials). A server
// host has no native dialog: the pickers log that and answer "cancelled" (null).
namespace Microsoft.Maui.Storage;

public abstract class FileBase(string fullPath)
{
    public string FullPath { get; } = fullPath;
    public string FileName => Path.GetFileName(FullPath);
}

public sealed class ReadOnlyFile(string fullPath) : FileBase(fullPath);

public sealed class FileResult(string fullPath) : FileBase(fullPath);

public sealed class PickOptions
{
    public string? PickerTitle { get; set; }
}

public interface IFilePicker
{
    Task<FileResult?> PickAsync(PickOptions? options = null);
}

public static class FilePicker
{
    public static IFilePicker Default { get; } = new NoDialogPicker();
}

public interface IFolderPicker
{
    Task<string?> PickAsync(CancellationToken cancellationToken = default);
}

public static class FolderPicker
{
    public static IFolderPicker Default { get; } = new NoDialogPicker();
}

internal sealed class NoDialogPicker : IFilePicker, IFolderPicker
{
    /// <summary>
    /// Always null here; MAUI gives null only when the user cancels.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        Console.Error.WriteLine("maui-stand-in: no file dialog on this host");
        return Task.FromResult<FileResult?>(null);
    }

    public Task<string?> PickAsync(CancellationToken cancellationToken = default)
    {
        Console.Error.WriteLine("maui-stand-in: no folder dialog on this host");
        return Task.FromResult<string?>(null);
    }
}
