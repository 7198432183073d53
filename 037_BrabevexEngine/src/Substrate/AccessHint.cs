using System.Collections.Concurrent;

namespace Brabevex.Engine.Substrate;

/// <summary>File access/residency hint per <i>core.md §3.5.23</i> (T57-008).</summary>
public enum AccessHint : byte
{
    /// <summary>Loaded at every boot. Today: <c>seed.txt</c>.</summary>
    Hot = 0,
    /// <summary>Loaded when the host signals "not time-sensitive" (or pre-warmed during background idle).</summary>
    /// <remarks>
    /// <b>W22.12.0w.1 (T1-066):</b> files that hold per-instance
    /// learning state (the user's chosen vocabulary additions, the per-instance mint counter)
    /// must be Warm. Cold would defer the load to first use and miss earlier writes that the
    /// engine expected to read at boot. The Warm flow load fires on the next idle window.
    /// </remarks>
    Warm = 1,
    /// <summary>Lazy — handler-shape determines whether a single key or a query is appropriate; future-shaped vocabulary.</summary>
    Cold = 2,
    /// <summary>Lazy — bulk export from DR flow; key-only lookups; future-shaped vocabulary.</summary>
    Archive = 3,
}
