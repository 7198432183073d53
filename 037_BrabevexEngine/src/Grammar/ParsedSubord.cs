using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// One subordinate clause introduced by an introducer (e.g. "because",
/// "when", "after", "while"). The introducer chunk carries its own tokens
/// so realizer can emit the introducer text; the <c>Body</c> is a full
/// <see cref="ParsedClause"/> so the body is structurally a complete
/// clause and reuses all the same render path.
/// </summary>
/// <remarks>
/// The slots-and-roles substrate (<see cref="PredicateSlot"/> and
/// <see cref="PredicateRole"/>) holds a verb head, objects, and prep
/// modifiers — flat shapes that do not host dependent clauses. The
/// natural place to attach a subordinate clause is therefore the parent
/// clause itself, not any slot inside it. Each <see cref="ParsedClause"/>
/// carries an <c>ImmutableList&lt;ParsedSubord&gt;</c>; the dispatcher's
/// <c>HandleSubord</c> collector builds modified clauses with the parsed
/// subord attached, and the realizer emits "&lt;body&gt;, &lt;intro&gt;
/// &lt;subordinate&gt;" per subord — right-prosodic, comma-set default.
/// </remarks>
/// <param name="Introducer">
/// The subordinating conjunction chunk verbatim from the input — "because",
/// "when", "after". The token sequence is preserved so realizer emits
/// the original surface.
/// </param>
/// <param name="Body">
/// The subordinate clause as a complete <see cref="ParsedClause"/>.
/// </param>
/// <param name="Position">
/// Right (default) renders post-nominally after the parent clause with a
/// comma. Left would render pre-nominally; Internal would render
/// parenthetically.
/// </param>
public sealed record ParsedSubord(
    Chunk Introducer,
    ParsedClause Body,
    SubordPosition Position);
