using Brabevex.Engine.Compare;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Subject-surface → <see cref="TokenId"/> resolution: compound table first, affix peel as fallback, raw vocab last.
///
/// <para>
/// <see cref="ResolveSubjectSurface"/> checks
/// <see cref="CompoundStore.TryLookup"/> first; affix peel is the
/// fallback for single-token shapes the compound table hasn't covered.
/// <see cref="ResolveSubjectSurfaceWithRetry"/> is the
/// longest-prefix-then-shorter chain
/// (<c>foo bar ga</c> → <c>foo bar</c> → <c>foo</c>).</para>
/// </summary>
public static class SubjectResolver
{
    /// <summary>
    /// Resolve a subject surface to its <see cref="TokenId"/>, falling
    /// through the priority order: <see cref="CompoundStore.TryLookup"/> →
    /// <see cref="ReasonerKeys.ResolveCompoundByAffix"/> →
    /// <see cref="Vocab.Vocab.TryGetId"/>.
    /// </summary>
    /// <param name="surface">Lowercase, whitespace-separated subject chunk.</param>
    public static TokenId? ResolveSubjectSurface(
        string surface,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        ArticleStore articles,
        Substrate.NgramOracle ngramOracle)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(ngramOracle);

        // Lowercased here as well, so mixed-case input reaches the compound table in the same form
        // as the documented lowercase surface.
        var s = surface.ToLowerInvariant();

        // Compound table — the primary path.
        if (compounds.TryLookup(s) is { } compoundId)
            return TokenId.From(compoundId, 0);

        // Affix-peel runs before the vocab fallback, for single-token
        // surfaces only.
        if (!s.Contains(' ')
            && ReasonerKeys.ResolveCompoundByAffix(s, compounds, articles, ngramOracle) is { } peeled)
            return peeled;

        // A multi-word surface reaches here only if the compound table missed it, and resolves
        // only if vocab holds it as one entry.
        if (vocab.TryGetId(s, out var id))
            return TokenId.From(id, 0);
        return null;
    }

    /// <summary>
    /// Subject-resolution with longest-prefix-then-shorter retry.
    /// Returns the resolved <see cref="TokenId"/> along with the
    /// rebuilt surface that resolved.
    /// </summary>
    public static (TokenId Id, string Surface)? ResolveSubjectSurfaceWithRetry(
        string surface,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        ArticleStore articles,
        Substrate.NgramOracle ngramOracle)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var tokens = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank or whitespace-only surface resolves to nothing.
        if (tokens.Length == 0) return null;
        // Drops words from the end only; the leading word is always kept, so "foo bar ga" never
        // tries "bar ga".
        for (int k = tokens.Length; k >= 1; k--)
        {
            // Rebuilt with single spaces, so the returned surface may differ from the input's
            // spacing.
            var trim = string.Join(' ', tokens, 0, k);
            if (ResolveSubjectSurface(trim, vocab, compounds, articles, ngramOracle) is { } id)
                return (id, trim);
        }
        return null;
    }
}
