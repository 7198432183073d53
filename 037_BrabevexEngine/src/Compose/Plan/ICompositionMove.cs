namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// One stage of an answer composition. Each move reads the <see cref="MoveContext"/>
/// (question + store + decode parameters) and reads/writes the shared, mutable
/// <see cref="PlanState"/>. Moves are pure with respect to the store; any randomness
/// (the markov realizer's sampling) is threaded through the per-frame
/// <see cref="MoveContext.RandomSeed"/> via the existing <c>MarkovRealize.Generate</c>
/// entrypoints.
/// </summary>
public interface ICompositionMove
{
    /// <summary>Stable move name; keys <see cref="Compositions.ModulatedMoveSet"/> ordering
    /// and diary/debug labelling. Parity-neutral — the fixed comparison surface is C# ordinal
    /// string comparison (UTF-16), so the label sorts identically on Linux and Windows.</summary>
    string Name { get; }

    /// <summary>
    /// Reads the context and mutates the shared state; a move must leave the store alone, and
    /// randomness comes only from the frame seed.
    /// </summary>
    void Apply(MoveContext ctx, PlanState state);
}
