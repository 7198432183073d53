namespace Brabevex.Engine.Substrate.CodeGraph;

/// <summary>Where a fact came from: literal syntax vs a curated seed vs a derived row.</summary>
public enum CodeSourceKind : byte
{
    /// <summary>Extracted from a literal Roslyn syntax site (no semantic model).</summary>
    Parsed = 0,

    /// <summary>Hand-authored ground-truth seed for the engine's own core types.</summary>
    Curated = 1,

    /// <summary>Derived in-process (e.g. transitive Inherits) — never re-asserted as Asserted.</summary>
    Synthesized = 2,
}
