namespace Elvitia.Srv.Cli;

/// <summary>
/// A request this tool refuses to send: a missing or malformed argument, an unknown command or
/// no saved login. <see cref="Program"/> prints the message and exits 2.
/// </summary>
public sealed class CliUsageException(string message) : Exception(message);
