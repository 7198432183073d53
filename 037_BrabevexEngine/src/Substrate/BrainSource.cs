using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Where the active knowledge-base came from (used for diagnostics and first-light
/// source selection).
/// </summary>
public enum BrainSource
{
    /// <summary>In-process brain is empty; nothing loaded yet.</summary>
    InMemory = 0,
    /// <summary>Loaded from the host-local mirror under <c>%LOCALAPPDATA%/Brabevex</c>.</summary>
    LocalState = 1,
    /// <summary>Loaded from the L1 device-store (highest authority on production).</summary>
    DeviceStore = 2,
    /// <summary>Loaded from the L2 cloud tier-2 store on host boot or post-seed sync.</summary>
    CloudTier2 = 3,
}
