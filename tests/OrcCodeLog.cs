using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

/// <summary>
/// A logger provider for the Orc stand-in, which prints each one-time code to its log: keeps the
/// last code so a test can sign in with it. Compiled into each test project that signs in.
/// </summary>
internal sealed class CodeLog : ILoggerProvider, ILogger
{
    public string? LastCode { get; private set; }
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
    {
        var m = Regex.Match(format(state, ex), @"One-time code for .+: (\d{6})");
        if (m.Success) LastCode = m.Groups[1].Value;
    }
    public void Dispose() { }
}
