namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// An open position in a <see cref="ContentProp"/> relation slot.
///   <see cref="Filled"/>: SURFACE residue, not a binding (capture rectification).
///   <see cref="Open"/>:   TEXTBASE slot awaiting rectification (question-to-slot
///     alignment, cmu-codebook §3.3.2; Vilain 1982 underspecification).
/// Intent↔World unification binds open roles to discourse referents.
/// </summary>
public abstract record ContentArg
{
    /// <summary>Constant surface residue (a span/filler, not rectification).</summary>
    public sealed record Filled(string Surface) : ContentArg
    {
        /// <summary>
        /// Surface text is returned as is, so a comma inside it cannot be told apart from the
        /// separator in the residue list.
        /// </summary>
        public override string Describe() => Surface;
    }

    /// <summary>Open slot, named by the role it awaits; described as "?" plus the role.</summary>
    public sealed record Open(string Role) : ContentArg
    {
        /// <summary>
        /// The "?" prefix marks an unbound role, so "?agt" differs from filled text "agt".
        /// </summary>
        public override string Describe() => "?" + Role;
    }

    /// <summary>A compact description for tests and annotation surfaces.</summary>
    public abstract string Describe();
}
