using Brabevex.Engine.Language;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// Between-sentence antecedent resolution for dependency parses, where subjects are full
/// noun phrases rather than single tokens. A third-person pronoun subject resolves to the most
/// recent proper-noun subject (or, failing that, the topic); a plural pronoun subject stands for
/// each of the recent proper nouns when there are at least two.
///
/// <see cref="DependencyClauseExtractor.ProperNounSubject(DependencyParse)"/> supplies the
/// sentence's own candidate; a sentence without one keeps the previous antecedent.
/// </summary>
internal static class SemanticCoref
{
    /// <summary>
    /// Rewrites pronoun subjects to their antecedents, drops triples whose subject or object is
    /// still a relative or anaphoric pronoun, then advances the context's antecedents. Returns the
    /// triples unchanged when coreference is deferred.
    /// </summary>
    public static IReadOnlyList<DepTriple> ResolveAndAdvance(IReadOnlyList<DepTriple> deps, DependencyParse parse, SemanticContext ctx)
    {
        // A deferred call neither rewrites nor advances RecentEntity/RecentEntities; the context
        // stays as the previous sentence left it.
        if (ctx.DeferCoref) { return deps; }
        var lang = ctx.Lang;
        // This is taken before the context advances below, so pronouns resolve to earlier
        // sentences, not this one. An empty topic counts as no antecedent.
        var antecedent = ctx.RecentEntity ?? (ctx.Topic.Length > 0 ? ctx.Topic : null);
        var rewritten = new List<DepTriple>(capacity: deps.Count);
        foreach (var d in deps)
        {
            // An object that is a relative or anaphoric pronoun names nothing resolvable.
            if (d.Object is { } obj && (lang.IsRelativePronoun(word: obj) || lang.IsAnaphoricThirdPersonPron(word: obj)))
            {
                continue;
            }

            // A plural pronoun subject stands for each of the recent proper nouns: one edge per subject.
            if (ctx.RecentEntities.Count >= 2 && lang.IsThirdPersonPluralPron(word: d.Subject))
            {
                foreach (var subject in ctx.RecentEntities)
                {
                    rewritten.Add(item: d with { Subject = subject });
                }
            }
            else
            {
                var subject = antecedent is not null && lang.IsAnaphoricThirdPersonPron(word: d.Subject)
                    ? antecedent
                    : d.Subject;
                // Checked after substitution. A pronoun left with no antecedent, or a relative
                // pronoun, drops the triple instead of storing a pronoun as a subject.
                if (lang.IsRelativePronoun(word: subject) || lang.IsAnaphoricThirdPersonPron(word: subject))
                {
                    continue;
                }

                rewritten.Add(item: d with { Subject = subject });
            }
        }

        // A sentence with no proper-noun subject keeps the previous antecedent.
        ctx.RecentEntity = DependencyClauseExtractor.ProperNounSubject(parse) ?? ctx.RecentEntity;
        // Only overwrite when the sentence had candidates of its own, so the list carries
        // across sentences that have none.
        var plural = DependencyClauseExtractor.ProperNounSubjects(parse);
        // A single candidate does not replace the list; plural resolution needs two or more.
        if (plural.Count >= 2)
        {
            ctx.RecentEntities = plural;
        }

        return rewritten;
    }
}
