using System.Text.Json.Serialization;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Substrate.Tools;

/// <summary>Where a tool entry came from — provenance under the D-157 invariant
/// (nothing learned is <see cref="Curated"/>): a synthesized tool is a transition that
/// passed the rig, a user-approved one the user's explicit approval.</summary>
public enum ToolSourceKind : byte
{
    /// <summary>Hand-authored core (the arm).</summary>
    Curated = 0,

    /// <summary>Written by the synthesis capability and verified.</summary>
    Synthesized = 1,

    /// <summary>Written by the user and approved at the write seam.</summary>
    UserApproved = 2,

    /// <summary>Advertised by an external Model Context Protocol server (Brain, the
    /// hypothesis lab). Provenance only — a tool sealed in a host bridge archive stays
    /// <see cref="Curated"/>; MCP is how tools from OUTSIDE arrive at runtime (the W22.12.0u
    /// plugin surface), and they are admitted only through the session's account scope.</summary>
    Mcp = 3,
}
