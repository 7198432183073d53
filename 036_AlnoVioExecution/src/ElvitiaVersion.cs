using System.Reflection;

namespace AlnoVio.Execution;

/// <summary>The version of this build of the engine, as <c>@@VERSION</c> and the server report it.</summary>
public static class ElvitiaVersion
{
    /// <summary>The informational version without its "+metadata" suffix; empty when the build carries none.</summary>
    public static string Current { get; } = ReadCurrent();

    private static string ReadCurrent()
    {
        var informational = typeof(ElvitiaVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(informational)) return string.Empty;
        var plus = informational.IndexOf('+');
        return plus < 0 ? informational : informational[..plus];
    }
}
