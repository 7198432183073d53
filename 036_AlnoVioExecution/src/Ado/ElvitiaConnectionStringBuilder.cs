using System.Data.Common;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// Composes the connection string <see cref="ElvitiaConnection"/> parses, the way
/// every provider's builder does: typed properties over the one string a
/// connection actually consumes, with other keywords passed through untouched.
/// </summary>
public sealed class ElvitiaConnectionStringBuilder : DbConnectionStringBuilder
{
  /// <summary>
  /// The <c>Data Source</c> keyword: the database path; <c>null</c> when absent.
  /// </summary>
  public string? DataSource
  {
    // Setting null stores an empty string, so the key stays present and this getter then returns
    // "" rather than null.
    get => TryGetValue("Data Source", out var value) ? value as string : null;
    set => this["Data Source"] = value ?? string.Empty;
  }

  /// <summary>
  /// The authorizing identity the connection asserts; <c>null</c> when absent.
  /// </summary>
  public string? Principal
  {
    get => TryGetValue("Principal", out var value) ? value as string : null;
    set => this["Principal"] = value ?? string.Empty;
  }

  /// <summary>
  /// Seconds a command may run; <c>null</c> when the keyword is absent,
  /// unparsable or negative.
  /// </summary>
  public int? CommandTimeout
  {
    // A value stored as a non-string object fails the `as string` cast and reads as null. "0"
    // yields 0, and "-5" yields null.
    get => TryGetValue("Command Timeout", out var value) && int.TryParse(value as string, out var seconds) && seconds >= 0
      ? seconds
      : null;
    set => this["Command Timeout"] = value?.ToString() ?? string.Empty;
  }

  /// <summary>
  /// The session memory limit, in bytes; <c>null</c> when the keyword is absent,
  /// unparsable or not positive.
  /// </summary>
  public long? MemoryLimit
  {
    // Unlike `CommandTimeout`, zero is rejected here: "0" reads as null.
    get => TryGetValue("Memory Limit", out var value) && long.TryParse(value as string, out var bytes) && bytes > 0
      ? bytes
      : null;
    set => this["Memory Limit"] = value?.ToString() ?? string.Empty;
  }

  /// <summary>
  /// A server address -- <c>grpc://host:port</c>, <c>https://host:port</c>, ... --
  /// absent for an embedded connection.
  /// </summary>
  public string? Server
  {
    get => TryGetValue("Server", out var value) ? value as string : null;
    set => this["Server"] = value ?? string.Empty;
  }

  /// <summary>
  /// A bearer token presented to the server; <c>null</c> when absent.
  /// </summary>
  public string? Token
  {
    get => TryGetValue("Token", out var value) ? value as string : null;
    set => this["Token"] = value ?? string.Empty;
  }
}
