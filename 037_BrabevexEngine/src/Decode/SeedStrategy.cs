namespace Brabevex.Engine.Decode;

/// <summary>
/// Strategy for seeding the first token of a beam-search candidate sentence.
/// The seed is what the marker chain extends; choosing it well determines
/// whether the synth produces a multi-sentence paragraph, a single echoing
/// sentence, or a degenerate fragment.
///
/// <list type="bullet">
/// <item><description><see cref="SubjectOnly"/>: pick markers whose surface
///   === the single best-installed noun concept. Cannot produce a multi-sentence
///   output without additional chaining logic, because the picked marker's
///   set for THIS sentence is empty.</description></item>
/// <item><description><see cref="ShapeAware"/>: derive a structural shape
///   from the prompt. U+00A7 tokens map to positions; coordinating conjunctions and
///   sentence terminators ARE content slots (they express the relationship
///   between propositions). Variable-length output.</description></item>
/// <item><description><see cref="EchoRaw"/>: tokenize the prompt; pick one
///   ConceptMarker per source CWord. 1-3 markers per seed depending on prompt
///   length and multi-word-unit entries. If zero prompt concepts resolve, fall
///   back to <see cref="SubjectOnly"/>.</description></item>
/// </list>
/// </summary>
public enum SeedStrategy : byte
{
    /// <summary>
    /// SubjectOnly is zero and doubles as the fallback when EchoRaw resolves no prompt concept, so
    /// default-valued strategies pick it too.
    /// </summary>
    SubjectOnly = 0,
    ShapeAware = 1,
    EchoRaw = 2,
}
