using System.Reflection;

namespace Zaltaria.Host;

/// <summary>The host build version, from the assembly's informational version.</summary>
public static class ZaltariaVersion
{
    public static string Current { get; } =
        (typeof(ZaltariaVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(ZaltariaVersion).Assembly.GetName().Version?.ToString()
         ?? "0.0.0").Split('+')[0];
}
