namespace Brabevex.Engine.Grammar;

using Brabevex.Engine.Tokens;

/// <summary>How to pick the head token of a pattern: deterministic, no scoring.</summary>
public abstract record HeadSelector {
    /// <summary>The leftmost chunk (the default for operators and order chunks).</summary>
    public sealed record First : HeadSelector {
        /// <summary>
        /// The record has no fields, so one shared instance serves every pattern.
        /// </summary>
        public static First Instance { get; } = new();
    }

    /// <summary>The rightmost chunk (rarely needed; for mirrored constructs).</summary>
    public sealed record Last : HeadSelector {
        /// <summary>
        /// Stateless like First, so all patterns can share this single instance.
        /// </summary>
        public static Last Instance { get; } = new();
    }

    /// <summary>The last chunk whose class is in the set (e.g., the last operator in HO syntax).</summary>
    public sealed record LastOfClass(IReadOnlyList<OpClass> Classes) : HeadSelector;
}
