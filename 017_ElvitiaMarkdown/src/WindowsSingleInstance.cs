using System.IO.Pipes;
using Elvitia.Markdown.Services;

namespace Elvitia.Markdown;

/// <summary>
/// One running editor per user: the first launch holds a lock file and listens on a named pipe;
/// a later launch hands its file argument to it and exits.
/// </summary>
public static class WindowsSingleInstance
{
    private static readonly string PipeName = "Elvitia.Markdown." + Environment.UserName;
    private static FileStream? _lock;
    private static Action<string>? _openHandler;

    public static bool TryRegisterAsPrimary(string[] args)
    {
        var lockPath = AppDataPaths.For("instance.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        try
        {
            _lock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            HandOver(MarkdownLaunchArgs.ResolveOpenPath(args) ?? string.Empty);
            return false;
        }

        _ = Task.Run(ListenAsync);
        return true;
    }

    /// <summary>Paths handed over by later launches ("" when they named no file).</summary>
    public static void SetOpenHandler(Action<string> handler) => _openHandler = handler;

    private static void HandOver(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(path);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            // The primary copy is not listening; this launch just exits.
        }
    }

    private static async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var path = await reader.ReadLineAsync() ?? string.Empty;
                _openHandler?.Invoke(path);
            }
            catch (IOException)
            {
                // A broken hand-over is dropped; the next one gets a fresh pipe.
            }
        }
    }
}
