/*
 * Exposes this assembly's own name, falling back to a fixed string when the runtime reports none.
 */
namespace Zaltaria.Core;

public static class AssemblyMarker
{
    public static string Name => typeof(AssemblyMarker).Assembly.GetName().Name ?? "Zaltaria.Core";
}
