// Stand-in for Microsoft.Maui.ApplicationModel.Launcher and Browser (.NET MAUI Essentials): opening
// a URL or file writes it to the log instead of handing it to the desktop.
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel;

public sealed class OpenFileRequest(string title, FileBase file)
{
    public string Title { get; } = title;
    public FileBase File { get; } = file;
}

public interface ILauncher
{
    Task<bool> OpenAsync(string uri);
    Task<bool> OpenAsync(OpenFileRequest request);
}

public static class Launcher
{
    public static ILauncher Default { get; } = new LoggingLauncher();
}

public interface IBrowser
{
    Task<bool> OpenAsync(string uri);
}

public static class Browser
{
    public static IBrowser Default { get; } = new LoggingLauncher();
}

internal sealed class LoggingLauncher : ILauncher, IBrowser
{
    public Task<bool> OpenAsync(string uri)
    {
        Console.Error.WriteLine($"maui-stand-in: open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.Error.WriteLine($"maui-stand-in: open file {request.File.FullPath}");
        return Task.FromResult(true);
    }
}
