/*
 * Starts an external runtime executable picked by a version pointer file, waits for it to print a
 * loopback port on standard output, then talks to it over HTTP on 127.0.0.1. TryStartAsync does
 * all setup and returns null when the pointer, executable, process start or port announcement is
 * missing, so callers must treat null as no sidecar. The instance owns both the HttpClient and the
 * process. Each SidecarChat it creates shares that HttpClient for its send and close requests, so
 * chats used after the runtime is disposed have their requests fail.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zaltaria.Core.Config;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Manages the installed Brabevex sidecar process and its loopback bridge.
/// Zaltaria launches <c>Brabevex.ZaltariaRuntime.exe</c>, reads the port it publishes, and forwards
/// chat creation + streaming through it.
/// </summary>
public sealed class BrabevexSidecarRuntime : IAsyncDisposable
{
    /// <summary>
    /// Shared with every SidecarChat created here; its base address points at the published
    /// loopback port.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Killed together with its child processes on dispose.
    /// </summary>
    private readonly Process _process;

    public string Version { get; }
    public int Port { get; }

    private BrabevexSidecarRuntime(HttpClient http, Process process, string version, int port)
    {
        _http = http;
        _process = process;
        Version = version;
        Port = port;
    }

    /// <summary>
    /// Most failures end in a null return. Cancellation or an error while waiting for the port
    /// kills the process and rethrows.
    /// </summary>
    public static async Task<BrabevexSidecarRuntime?> TryStartAsync(
        ZaltariaPaths paths,
        HostOrcCredentials credentials,
        ILogger log,
        CancellationToken ct)
    {
        // current.txt names the active version; its trimmed text becomes a subdirectory name, so a
        // file containing "v2" plus a newline selects the subdirectory v2.
        var currentPtr = Path.Combine(paths.BrabevexEngineDir, "current.txt");
        if (!File.Exists(currentPtr))
        {
            return null;
        }

        var version = (await File.ReadAllTextAsync(currentPtr, ct).ConfigureAwait(false)).Trim();
        var engineDir = Path.Combine(paths.BrabevexEngineDir, version);
        var exe = Path.Combine(engineDir, "Brabevex.ZaltariaRuntime.exe");
        // If the executable isn't directly in the version folder, the first match anywhere below
        // it is used; when none is found, the empty string fails the existence check below.
        if (!File.Exists(exe) && Directory.Exists(engineDir))
        {
            exe = Directory.EnumerateFiles(
                    engineDir,
                    "Brabevex.ZaltariaRuntime.exe",
                    SearchOption.AllDirectories)
                .FirstOrDefault() ?? "";
        }

        if (!File.Exists(exe))
        {
            log.LogInformation("Brabevex sidecar exe missing in {Dir}.", engineDir);
            return null;
        }

        // Created before launch because its path is handed to the child in an environment
        // variable.
        Directory.CreateDirectory(paths.BrabevexDir);

        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.Environment["BRABEVEX_STATE_DIR"] = paths.BrabevexDir;
        psi.Environment["BRABEVEX_WEB_URL"] = "https://brabevex.elvitia.ai";
        // The client key is passed only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(credentials.ClientKey))
        {
            psi.Environment["ZALTARIA_CLIENT_KEY"] = credentials.ClientKey!;
        }

        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        bool started;
        try
        {
            // A Win32Exception means the executable couldn't be launched; started then stays false
            // and the unused Process is disposed.
            started = proc.Start();
        }
        catch (Win32Exception ex)
        {
            log.LogWarning(ex, "Brabevex sidecar failed to start.");
            started = false;
        }

        if (!started)
        {
            proc.Dispose();
            return null;
        }

        // Standard error is logged asynchronously from the start, so the child doesn't block on a
        // full pipe while standard output is read for the port.
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                log.LogInformation("Brabevex sidecar: {Line}", e.Data);
            }
        };
        proc.BeginErrorReadLine();

        int port = 0;
        // The 45-second deadline and the exit check are tested before each read. A null line means
        // standard output closed, which ends the wait.
        var deadline = DateTime.UtcNow.AddSeconds(45);
        try
        {
            while (DateTime.UtcNow < deadline && !proc.HasExited)
            {
                ct.ThrowIfCancellationRequested();
                var line = await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                {
                    break;
                }

                log.LogInformation("Brabevex sidecar: {Line}", line);
                // The announcement must be exactly "BRABEVEX_RUNTIME_PORT=<n>" with a positive integer;
                // for example "BRABEVEX_RUNTIME_PORT=51234" yields port 51234, while a non-numeric or
                // zero value leaves the loop reading.
                if (line.StartsWith("BRABEVEX_RUNTIME_PORT=", StringComparison.Ordinal) &&
                    int.TryParse(line["BRABEVEX_RUNTIME_PORT=".Length..], out port) && port > 0)
                {
                    break;
                }
            }
        }
        catch
        {
            // Any failure or cancellation during the wait kills the whole process tree and
            // rethrows, so a failed start leaves no sidecar running.
            try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
            proc.Dispose();
            throw;
        }

        // Port is still 0 when the loop ended by timeout, exit or closed output without a valid
        // announcement.
        if (port <= 0)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
            proc.Dispose();
            log.LogWarning("Brabevex sidecar did not publish a loopback port.");
            return null;
        }

        // After the announcement, the rest of standard output is read in the background so later
        // lines are logged and the pipe keeps draining; errors there are swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                string? rest;
                while ((rest = await proc.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    log.LogInformation("Brabevex sidecar: {Line}", rest);
                }
            }
            catch { /* ignore */ }
        });

        var http = new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromMinutes(10)
        };

        log.LogInformation("Brabevex sidecar {Version} listening on 127.0.0.1:{Port}.", version, port);
        return new BrabevexSidecarRuntime(http, proc, version, port);
    }

    /// <summary>
    /// Posts {initPrompt} as JSON and fails on a non-success status or a null body.
    /// ReadFromJsonAsync uses web defaults, so "inferenceId" binds case-insensitively; if it is
    /// absent, the chat gets an empty id.
    /// </summary>
    public async Task<IChatSession> CreateChatAsync(string initPrompt, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("/v1/create", new { initPrompt }, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        var dto = await res.Content.ReadFromJsonAsync<CreateReply>(ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException("sidecar_create_empty");

        return new SidecarChat(_http, dto.InferenceId ?? "");
    }

    /// <summary>
    /// The client is disposed first. Killing a process that exits at the same moment can throw, and
    /// that is swallowed. The body runs synchronously; awaiting a completed task only fits the
    /// async signature.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch { /* ignore */ }

        _process.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private sealed class CreateReply
    {
        public string? InferenceId { get; set; }
    }

    private sealed class SidecarChat : IChatSession
    {
        private HttpClient _http;
        private string _id;
        private readonly List<ChatMessage> _history;

        public IReadOnlyList<ChatMessage> History => _history;

        public SidecarChat(HttpClient http, string inferenceId)
        {
            _http = http;
            _id = inferenceId;
            _history = new();
        }

        /// <summary>
        /// Only the outgoing message is added to History; reply chunks are not. ResponseHeadersRead
        /// lets the body be consumed line by line as it arrives.
        /// </summary>
        public async IAsyncEnumerable<string> ChatAsync(
            ChatMessage message,
            TextGenerationParams parameters,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            _history.Add(message);
            using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/send")
            {
                Content = JsonContent.Create(new { id = _id, text = message.Content })
            };

            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();

            await using var stream = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(stream);

            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Each non-blank line is parsed as JSON and its content property yielded. For
                // example, {"content":"Hi"} yields Hi. Plain text, or JSON without a string
                // content, is yielded as the raw line. Null or empty content is skipped.
                string? chunk = null;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    chunk = doc.RootElement.GetProperty("content").GetString();
                }
                catch
                {
                    chunk = line;
                }

                if (string.IsNullOrEmpty(chunk)) continue;

                yield return chunk;
            }
        }

        /// <summary>
        /// Returns a new default state object on every call.
        /// </summary>
        public ChatSessionState GetState() => new();

        public void AddMessage(ChatMessage message) => _history.Add(message);

        /// <summary>
        /// Blocks on a /v1/close request for this id. Any failure, including a shared client
        /// already disposed with the runtime, is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _http.PostAsJsonAsync("/v1/close", new { id = _id }).GetAwaiter().GetResult();
            }
            catch
            {
                /* ignore */
            }
        }
    }
}
