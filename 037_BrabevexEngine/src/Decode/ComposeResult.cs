using System.Collections.Generic;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Outcome of one compose call.
/// </summary>
/// <param name="Text">The composed text.</param>
/// <param name="ElapsedUs">Elapsed time in microseconds.</param>
/// <param name="BeamTokens">Tokens from the beam with their values.</param>
public sealed record ComposeResult(
    string Text,
    ulong ElapsedUs,
    IReadOnlyList<(string, uint)> BeamTokens);
