using Elvitia.Srv.Data.Sqlite;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>Options for <see cref="AlnoVioSrvStore"/> and <see cref="AlnoVioSrvStoreFactory"/>.</summary>
public sealed record AlnoVioStoreOptions
{
    /// <summary>
    /// Directory holding the embedded database file(s) (created on demand).
    /// </summary>
    public required string DirectoryPath { get; init; }

    /// <summary>Secret protector (defaults to a no-op protector).</summary>
    public ISecretProtector Protector { get; init; } = new NullSecretProtector();

    /// <summary>Clock used for "now" timestamps (defaults to system time).</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>Options for a directory, with a null protector unless one is given.</summary>
    public static AlnoVioStoreOptions ForDirectory(string directory, ISecretProtector? protector = null)
        => new() { DirectoryPath = directory, Protector = protector ?? new NullSecretProtector() };
}
