using Microsoft.Extensions.Logging;

namespace AlnoVio.Server;

/// <summary>
/// Writes <see cref="ILogger{TCategoryName}"/> output through an <see cref="OutputRedactor"/>.
/// </summary>
/// <remarks>
/// A <see cref="ILoggerProvider"/> rather than post-processing at the call sites: messages emitted
/// from inside the host pass through the provider, and so through the redactor, too.
/// </remarks>
internal sealed class RedactingConsoleLoggerProvider : ILoggerProvider
{
    private readonly OutputRedactor _redactor;

    public RedactingConsoleLoggerProvider(OutputRedactor redactor)
        => _redactor = redactor;

    public ILogger CreateLogger(string categoryName) => new Logger(categoryName, _redactor);

    /// <summary>
    /// The provider owns nothing, and the redactor it was given is not disposed here.
    /// </summary>
    public void Dispose() { }

    private sealed class Logger(string category, OutputRedactor redactor) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded; returning null gives the caller nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is written; this logger does no filtering of its own.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // The exception is appended before redaction, so paths in its message and stack trace
            // are scrubbed too.
            var text = formatter(state, exception);
            var line = $"ddb: {logLevel.ToString().ToLowerInvariant()} {category}: {text}";
            if (exception is not null)
            {
                line = $"{line}{Environment.NewLine}{exception}";
            }
            // Stderr unconditionally: stdout is the MCP channel, and anything else piped there would
            // be read by a client as a message in a conversation it is having with this server.
            Console.Error.WriteLine(redactor.Redact(line));
        }
    }
}
