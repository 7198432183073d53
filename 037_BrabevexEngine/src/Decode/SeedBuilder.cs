using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Seed-token list construction from a parsed question shape, dispatched by
/// <see cref="SeedStrategy"/>.
/// </summary>
public static class SeedBuilder
{
    /// <summary>
    /// Unified seed-builder: dispatch on <paramref name="strategy"/>.
    /// <see cref="SeedStrategy.SubjectOnly"/> returns just <c>[subject]</c>;
    /// any other strategy appends verb + optional determiner.
    /// Returns <c>null</c> when the subject does not resolve.
    /// </summary>
    public static List<TokenId>? BuildSeed(
        QuestionShape shape,
        SeedStrategy strategy,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        ArticleStore articles,
        Substrate.NgramOracle ngramOracle)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(ngramOracle);

        // Subject first, with longest-prefix retry.
        var subjResolved = SubjectResolver.ResolveSubjectSurfaceWithRetry(
            shape.SubjectSurface, vocab, compounds, articles, ngramOracle);
        // An unresolved subject yields null for every strategy, including Plain.
        if (subjResolved is null) return null;
        // The resolved surface is discarded; only the id is seeded.
        var (subjectId, _) = subjResolved.Value;

        var seed = new List<TokenId> { subjectId };
        // SubjectOnly stops after the subject, so verb and determiner are never interned for it.
        if (strategy == SeedStrategy.SubjectOnly) return seed;

        // Non-plain strategies: append verb, then determiner if present.
        var verbId = vocab.Intern(shape.Verb);
        // The second argument is 0 here, as for the subject fallbacks in SubjectResolver.
        seed.Add(TokenId.From(verbId, 0));

        if (shape.Determiner is { } det)
        {
            var detId = vocab.Intern(det);
            seed.Add(TokenId.From(detId, 0));
        }
        return seed;
    }
}
