/*
 * Holds the string labels for the eight sites where a sentence or triple is dropped. Because they
 * are const fields, other assemblies compile the values in, so those assemblies must be rebuilt
 * after a value changes.
 */
namespace Brabevex.Engine.Grammar;

/// <summary>Names of the sites at which a sentence or triple is dropped.</summary>
public static class DropSites
{
    public const string OovSentence = "oov-sentence";
    public const string SentenceQuality = "sentence-quality";
    public const string UngroundedSubject = "ungrounded-subject";
    public const string NonLocativePp = "pp-nonlocative";
    public const string EquivalencePp = "pp-equivalence";
    public const string NumericTemporalSubject = "numeric-temporal-subject";
    public const string NumericTemporalIsaObject = "numeric-temporal-isa-object";
    public const string ConditionalClause = "conditional-clause";
}
