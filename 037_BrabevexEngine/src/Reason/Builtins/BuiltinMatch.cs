/*
 * Holds named string slot values for a builtin match in a case-sensitive ordinal dictionary; Set
 * overwrites a repeated key, and Get returns the fallback, empty by default, for a missing key.
 */
namespace Brabevex.Engine.Reason.Builtins;

/// <summary>Named slot values captured for a builtin match.</summary>
public sealed class BuiltinMatch
{
    private readonly System.Collections.Generic.Dictionary<string, string> _slots = new(StringComparer.Ordinal);

    public void Set(string key, string value)
    {
        _slots[key] = value;
    }

    public string Get(string key, string fallback = "")
    {
        return _slots.TryGetValue(key, out var v) ? v : fallback;
    }

    public bool TryGet(string key, out string value)
    {
        return _slots.TryGetValue(key, out value!);
    }
}
