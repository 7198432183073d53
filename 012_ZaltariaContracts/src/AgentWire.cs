namespace Zaltaria.Contracts;

/// <summary>
/// One app-internal verb, serialized as a compact tagged JSON object. Same single-POCO
/// pattern as <see cref="FileWire"/>: <see cref="Op"/> picks the verb and every other
/// property is optional, so one type carries every call and every reply without dozens of
/// near-identical classes. Unknown members are ignored on read; properties left at default
/// are omitted on write — each verb only costs the bytes it actually uses.
/// </summary>
public sealed class AgentWire
{
    /// <summary>
    /// Op is matched case-insensitively by AgentWireOps; the empty default is not a reply, so it
    /// never ends a job.
    /// </summary>
    public string Op { get; set; } = "";
    public string JobId { get; set; } = "";

    public string? NodeId { get; set; }
    public string? WindowId { get; set; }
    public string? Error { get; set; }

    public string? Body { get; set; }

    /// <summary>
    /// Pixel coordinates of the point an action targets; the drag op moves from here to ToX/ToY.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int MaxEdgePx { get; set; }
    public string? Format { get; set; }
    public string? Button { get; set; }
    public string? Text { get; set; }
    /// <summary>Action/launch args and the screenshot "grid" flag — flat optional fields
    /// (see the class note on why one POCO carries every verb).</summary>
    public string? Key { get; set; }
    public string[]? Modifiers { get; set; }
    public int DelayMs { get; set; }
    /// <summary>Screenshot grid spec.</summary>
    public string? Grid { get; set; }
    /// <summary>Drag course (drag op only) — holding <see cref="Button"/>, pass through
    /// <see cref="Steps"/> interpolated moves to this point, then release.</summary>
    public int ToX { get; set; }
    public int ToY { get; set; }
    public int Steps { get; set; }
    /// <summary>Number of presses at the point. Defaults to a single click.</summary>
    public int ClickCount { get; set; } = 1;

    /// <summary>Launch verb's app id and its argv.</summary>
    public string? AppId { get; set; }
    public string[]? Args { get; set; }
    public string? File { get; set; }
}

/// <summary>
/// Ops are lowercased with the invariant culture, so "ShotOk" and "shotok" both end a job, and null
/// counts as empty. Any op not listed, a misspelled one included, leaves the job open. IsReply must
/// keep the same set.
/// </summary>
public static class AgentWireOps
{
    /// <summary>Whether an op is a reply (ends a job on the sender side).</summary>
    public static bool IsTerminal(string op) => (op ?? "").ToLowerInvariant() switch
    {
        "ok" or "shotok" or "getok" or "aimok" or "error" or "appsok" or "boundsok" or "launchok" => true,
        _ => false,
    };

    /// <summary>Whether an op is a reply; same set as <see cref="IsTerminal"/>.</summary>
    public static bool IsReply(string op) => IsTerminal(op);
}
