/*
 * Feeds Microsoft.Extensions.Logging output into the ActivityFeed shown in the console UI. Every
 * logger the provider creates shares the one feed. Log drops entries below Information and blank
 * messages, maps the level to a FeedLevel, reclassifies connection-related messages, and prefixes
 * the short category name.
 */
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Console.Tui
{
    public class TuiLoggerProvider : ILoggerProvider
    {
        private readonly ActivityFeed _feed;

        public TuiLoggerProvider(ActivityFeed feed)
        {
            _feed = feed;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new TuiLogger(_feed, categoryName);
        }

        public void Dispose() { }

        private class TuiLogger : ILogger
        {
            private readonly ActivityFeed _feed;
            private readonly string _category;

            public TuiLogger(ActivityFeed feed, string category)
            {
                _feed = feed;
                // Keeps only the part after the last dot, so "Some.Namespace.OrcConnection"
                // becomes "OrcConnection", the form the connection check compares against.
                _category = category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull
                => null;

            public bool IsEnabled(LogLevel logLevel)
                => logLevel >= LogLevel.Information;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;

                var message = formatter(state, exception);
                if (string.IsNullOrWhiteSpace(message)) return;

                var level = logLevel switch
                {
                    LogLevel.Error or LogLevel.Critical => FeedLevel.Error,
                    LogLevel.Warning => FeedLevel.Warning,
                    _ => FeedLevel.Info
                };

                // Map connection-related messages
                if (_category == "OrcContainer" || _category == "OrcConnection" ||
                    message.Contains("Heartbeat", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    // Overrides the Warning mapping: a warning mentioning "Heartbeat" or
                    // "Connection" is filed as Connection, and only Error or Critical stay Error.
                    level = logLevel >= LogLevel.Error ? FeedLevel.Error : FeedLevel.Connection;
                }

                var prefix = $"[{_category}] ";
                // The innermost exception's message is appended after a bar.
                if (exception != null)
                    message = $"{prefix}{message} | {exception.GetBaseException().Message}";
                else
                    message = $"{prefix}{message}";

                _feed.Add(level, message);
            }
        }
    }
}
