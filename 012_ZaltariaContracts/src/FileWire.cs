namespace Zaltaria.Contracts;

/// <summary>
/// One file-share verb, serialized as a compact tagged JSON object. The single POCO carries
/// every verb: <see cref="Op"/> picks the kind of message, every other property is optional
/// and only filled in for the verbs that use it. Unknown members are ignored on read;
/// properties left at default are omitted on write, so each verb only costs the bytes it
/// actually uses.
/// </summary>
public sealed class FileWire
{
    public string Op { get; set; } = "";
    /// <summary>
    /// Ties each record to its job; the job ends when a terminal op from FileWireOps arrives.
    /// </summary>
    public string JobId { get; set; } = "";

    /// <summary>The area's id.</summary>
    public string? AreaId { get; set; }
    /// <summary>Optional display path; never an identity.</summary>
    public string? Path { get; set; }
    public string? SessionId { get; set; }
    public string? NodeId { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
    /// <summary>Peer entries carried by a reply.</summary>
    public FilePeerWire[]? Hosts { get; set; }
    /// <summary>
    /// A B64 chunk travels inside one File frame capped at HostAttachWire.MaxFrameBytes (16 MiB).
    /// Base64 turns every 3 bytes into 4 characters, so raw data per record must stay under about
    /// 12 MiB, less the surrounding JSON.
    /// </summary>
    public long Offset { get; set; }
    public long Size { get; set; }
    /// <summary>Base64 chunk body.</summary>
    public string? B64 { get; set; }
    public string? Error { get; set; }

    /// <summary>Encoding method of the body.</summary>
    public string? Method { get; set; }
    /// <summary>Measured transfer rate.</summary>
    public double Bps { get; set; }
    /// <summary>The dialing side's SDP blob.</summary>
    public string? Sdp { get; set; }
    /// <summary>ICE candidates.</summary>
    public string? Ice { get; set; }
    /// <summary>Transfer direction.</summary>
    public string? Direction { get; set; }
    /// <summary>
    /// Filled for list and statok records.
    /// </summary>
    public FileWireEntry[]? Entries { get; set; }

    /// <summary>
    /// The host's own usage tallies for the current day, plus its area count.
    /// </summary>
    public int TransfersToday { get; set; }
    public int DirectToday { get; set; }
    public int RelayToday { get; set; }
    /// <summary>
    /// Byte tallies are long because one day's traffic can pass int's 2 GiB limit; transfer counts
    /// stay int.
    /// </summary>
    public long BytesInToday { get; set; }
    public long BytesOutToday { get; set; }
    public int AreaCount { get; set; }
}

/// <summary>
/// The file-share verb set. The terminal reply ends the local job.
/// </summary>
public static class FileWireOps
{
    /// <summary>
    /// Lowercased with the invariant culture, and null counts as empty. Any op outside this set
    /// keeps the job open, so records sent partway through a transfer must use names not listed
    /// here. Both "error" and "rtcunavailable" end the job.
    /// </summary>
    public static bool IsTerminal(string op) => (op ?? "").ToLowerInvariant() switch
    {
        "areasok" or "peersok" or "listok" or "statok" or "getend" or "putend" or "putok" or "error"
            or "deleteok" or "rtcunavailable" => true,
        _ => false,
    };
}

/// <summary>
/// One known peer device in a file-share reply.
/// </summary>
public sealed class FilePeerWire
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>This device's published grant allowing the same account's agents to read its areas.</summary>
    public bool AllowAgents { get; set; }
    /// <summary>This device's published grant allowing the same account's own desktop agents to read file-picker areas (separately from <see cref="AllowAgents"/>).</summary>
    public bool AllowDesktop { get; set; }
    /// <summary>
    /// True on the entry that describes this device itself.
    /// </summary>
    public bool Self { get; set; }
}

/// <summary>One directory entry of a list/statok record.</summary>
public sealed class FileWireEntry
{
    public string Name { get; set; } = "";
    public bool IsDir { get; set; }
    public long Size { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
    /// <summary>Optional opaque entry id.</summary>
    public string? Id { get; set; }
}
