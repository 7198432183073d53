namespace Brabevex.Engine.Grammar;

/// <summary>Whether a subordinate clause leads or trails its main clause.</summary>
public enum SubordPosition : byte
{
    /// <summary>
    /// Leading is zero, so a default value assumes the subordinate clause comes before its main
    /// clause.
    /// </summary>
    Leading = 0,
    Trailing = 1,
}
