using System.Net;
using System.Net.Sockets;
using Elvitia.Inference.Brabevex;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Microsoft.Extensions.Logging;

namespace Brabevex.Tests.Inference;

public class BrabevexTextBackendTests
{
    /// <summary>
    /// Collects formatted log messages. The list is locked because log calls may come from other
    /// threads.
    /// </summary>
    private sealed class ListLog<T> : ILogger<T>
    {
        public List<string> Lines { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            // Locked because log calls may arrive from other threads.
            lock (Lines) Lines.Add(format(state, ex));
        }
    }

    /// <summary>
    /// Loads the brain from the folder, runs one chat turn, checks that the history ends with the
    /// assistant, and unloads before returning the concatenated chunks.
    /// </summary>
    private static async Task<string> Answer(ITextInferenceBackend backend, string brainDir)
    {
        var handle = await backend.LoadModelAsync(new ModelLoadRequest { ModelId = "Brabevex", FilePath = brainDir });
        using var chat = await backend.CreateChatSessionAsync(handle);
        var chunks = new List<string>();
        await foreach (var chunk in chat.ChatAsync(new ChatMessage(ChatRole.User, "who are you?"), new TextGenerationParams()))
            chunks.Add(chunk);
        Assert.Equal(ChatRole.Assistant, chat.History[^1].Role);
        backend.UnloadModel(handle);
        Assert.False(handle.IsLoaded);
        return string.Concat(chunks);
    }

    [Fact]
    public async Task Loads_a_new_brain_from_a_folder_and_answers_a_chat_turn()
    {
        var dir = Directory.CreateTempSubdirectory("brabevex-brain").FullName;
        await using var backend = new BrabevexTextBackend();

        var answer = await Answer(backend, dir);

        // Loading an empty folder must create key.bin in it.
        Assert.True(File.Exists(Path.Combine(dir, "key.bin")));
        Assert.False(string.IsNullOrWhiteSpace(answer));
    }

    [Fact]
    public async Task Unreachable_public_brain_falls_back_to_the_local_brain()
    {
        // A loopback port nothing listens on: the snapshot pull fails at once.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; stopping the listener releases it, so connecting
        // there fails at once.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var log = new ListLog<BrabevexTextBackend>();
        await using var backend = new BrabevexTextBackend(log, new BrabevexPublicBrainOptions
        {
            WebBaseUrl = $"http://127.0.0.1:{port}",
            PullPublicSnapshot = true,
        });

        var answer = await Answer(backend, Directory.CreateTempSubdirectory("brabevex-brain").FullName);

        // The failed pull must be logged and the turn still answered from the local brain.
        Assert.Contains(log.Lines, l => l.Contains("using local brain only"));
        Assert.False(string.IsNullOrWhiteSpace(answer));
    }

    [Fact]
    public async Task Http_model_paths_are_refused()
    {
        await using var backend = new BrabevexTextBackend();
        // A URL model path must throw instead of being loaded.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            backend.LoadModelAsync(new ModelLoadRequest { ModelId = "Brabevex", FilePath = "https://brain.example/x" }));
    }
}
