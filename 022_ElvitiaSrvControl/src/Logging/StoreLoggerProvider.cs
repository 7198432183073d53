using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Elvitia.Srv.Control.Logging;

/// <summary>
/// Writes every host-level log record at warning and above straight into the log store as an
/// <see cref="LogKind.Platform"/> entry.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>
/// The store is resolved from the <see cref="IServiceProvider"/> per record rather than taken in
/// the constructor, because logger providers are built before the store can be resolved.
/// </item>
/// <item>
/// Appends are synchronous, because <see cref="ILogger.Log"/> is.
/// </item>
/// <item>
/// A store write that logs in turn is not written again: a thread-static guard stops the
/// recursion.
/// </item>
/// </list>
/// </remarks>
internal sealed class StoreLoggerProvider : ILoggerProvider
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Only the provider is held here; the store is looked up on each write.
    /// </summary>
    public StoreLoggerProvider(IServiceProvider services) => _services = services;

    /// <summary>
    /// Each category gets its own logger, and all of them share one provider and one thread-static
    /// guard.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new StoreLogger(categoryName, _services);

    public void Dispose()
    {
        // No buffered state: every record is written when ILogger.Log returns.
    }

    private sealed class StoreLogger : ILogger
    {
        private readonly string _category;
        private readonly IServiceProvider _services;

        /// <summary>
        /// Thread-local rather than a field: a store write that calls back into the logging
        /// pipeline must see <i>its own</i> thread already marked, while a concurrent write on
        /// another thread still records normally.
        /// </summary>
        [ThreadStatic]
        private static bool t_writing;

        public StoreLogger(string category, IServiceProvider services)
        {
            _category = category;
            _services = services;
        }

        // No per-message scopes: the store's columns have nowhere to put them.
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Warning and above.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Anything below Warning is dropped before the guard or the store is touched.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // A record raised on this thread while a write is already in progress is dropped, not
            // queued.
            if (t_writing)
            {
                return;
            }

            // The guard is set before the store is resolved, so logging raised during resolution
            // or formatting is suppressed too.
            t_writing = true;
            try
            {
                try
                {
                    // If no store is registered yet, the record is dropped.
                    var database = _services.GetService<ISrvStore>();
                    if (database is null)
                    {
                        return;
                    }

                    var message = formatter(state, exception);

                    // An exception that arrives without a message body still belongs in the store.
                    if (exception is not null)
                    {
                        // For example, "Send failed" with an exception becomes "Send failed", a
                        // newline, then the exception text.
                        message = string.IsNullOrEmpty(message)
                            ? exception.ToString()
                            : message + Environment.NewLine + exception;
                    }

                    // A blank message with no exception is not stored.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        return;
                    }
                    // The logging thread blocks until the append completes, because Log cannot
                    // await.
                    database.Logs.AppendAsync([new LogEntry
                    {
                        // The timestamp is taken at write time, not when the event was raised.
                        TimestampUtc = DateTimeOffset.UtcNow,
                        Level = ToAdmin(logLevel),
                        Kind = LogKind.Platform,
                        Source = _category,
                        Message = message,
                    }]).GetAwaiter().GetResult();
                }
                catch
                {
                    // Best-effort by design. A failed write here has nowhere safer to be reported
                    // than the place that just failed — and writing it there is exactly what would
                    // recurse.
                }
            }
            finally
            {
                // The guard is cleared in finally, so a throw cannot leave this thread muted for
                // good.
                t_writing = false;
            }
        }

        // The two vocabularies agree today; the mapping stays explicit rather than an integer
        // cast so that reordering either enum cannot silently relabel stored history.
        private static Elvitia.Srv.Abstractions.Admin.LogLevel ToAdmin(Microsoft.Extensions.Logging.LogLevel level) => level switch
        {
            Microsoft.Extensions.Logging.LogLevel.Critical => Elvitia.Srv.Abstractions.Admin.LogLevel.Critical,
            Microsoft.Extensions.Logging.LogLevel.Error => Elvitia.Srv.Abstractions.Admin.LogLevel.Error,
            Microsoft.Extensions.Logging.LogLevel.Warning => Elvitia.Srv.Abstractions.Admin.LogLevel.Warning,
            Microsoft.Extensions.Logging.LogLevel.Information => Elvitia.Srv.Abstractions.Admin.LogLevel.Information,
            Microsoft.Extensions.Logging.LogLevel.Debug => Elvitia.Srv.Abstractions.Admin.LogLevel.Debug,
            _ => Elvitia.Srv.Abstractions.Admin.LogLevel.Trace,
        };
    }
}
