using Elvitia.Srv.Abstractions.Admin;
using MelLogLevel = Microsoft.Extensions.Logging.LogLevel;
using SiteLogLevel = Elvitia.Srv.Abstractions.Admin.LogLevel;

namespace Elvitia.Srv.Host.Logging;

/// <summary>
/// Copies the process's own log lines (warnings and above) into <see cref="HostLogBuffer"/> as
/// platform entries of this node, so they reach the Logs page with the sites' entries.
/// </summary>
public sealed class HostLogLoggerProvider(HostLogBuffer buffer, SrvRuntime runtime) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new HostLogger(buffer, runtime, categoryName);

    public void Dispose()
    {
    }

    private sealed class HostLogger(HostLogBuffer buffer, SrvRuntime runtime, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is the highest level value, so it is excluded from the Warning-and-above test. The
        /// shippers log failures at debug, so those never enter the buffer they ship.
        /// </summary>
        public bool IsEnabled(MelLogLevel logLevel) => logLevel >= MelLogLevel.Warning && logLevel != MelLogLevel.None;

        public void Log<TState>(MelLogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            var message = formatter(state, exception);
            if (exception is not null)
            {
                // Only the exception's message is kept, not its stack trace.
                message += " " + exception.Message;
            }
            // The level is mapped by number: Warning, Error and Critical are 3, 4 and 5, and
            // become the SiteLogLevel values 3, 4 and 5.
            buffer.Enqueue(new LogEntry
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Level = (SiteLogLevel)(int)logLevel,
                Kind = LogKind.Platform,
                NodeId = runtime.NodeId,
                Source = category,
                Message = SiteLogs.Truncate(message),
            });
        }
    }
}
