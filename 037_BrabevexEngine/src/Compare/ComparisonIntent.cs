namespace Brabevex.Engine.Compare;

/// <summary>
/// Which kind of comparative relation the prompt asks about.
///
/// <list type="bullet">
/// <item><description><see cref="Compare"/> — "A and B compare" / "compare A and B":
///   where they <b>converge</b> on shared selectional behavior.</description></item>
/// <item><description><see cref="Contrast"/> — "how does A differ from B" / "A versus
///   B": where they <b>diverge</b>.</description></item>
/// <item><description><see cref="Both"/> — a compare/contrast frame carrying no
///   explicit marker; the structure reports both overlap and divergence.</description></item>
/// </list>
///
/// Recorded on the current <c>Lexicon.LexWords</c> compare/contrast inventory plus
/// the remaining parser-side word families. The richer comparative coordination
/// question-frame now lives in the attached seed lane. The
/// deeper bucket still includes exemplar-style "like"/"alike" predicates whose full
/// semantics require open-world similarity axioms.
/// </summary>
public enum ComparisonIntent : byte
{
    /// <summary>
    /// Values are byte-backed and pinned explicitly, so a stored or serialized intent keeps its
    /// meaning when members are reordered.
    /// </summary>
    Compare = 0,
    Contrast = 1,
    /// <summary>
    /// Both is used when the frame has no explicit compare or contrast marker, and it reports
    /// overlap and divergence together.
    /// </summary>
    Both = 2,
}
