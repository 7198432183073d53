using System.Runtime.CompilerServices;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// Per-hop SMTP delivery log lines: information to standard output, warnings to standard error.
/// </summary>
public static class MailLog
{
    /// <summary>
    /// No timestamp or level prefix is added; only the stream separates info from warnings.
    /// </summary>
    public static void Info(string message)
    {
        Console.Out.WriteLine(message);
    }

    public static void Warn(string message)
    {
        Console.Error.WriteLine(message);
    }
}
