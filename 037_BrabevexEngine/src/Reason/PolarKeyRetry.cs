using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason;

/// <summary>Bounded second attempt after a polar compose slice misses its exact entity key — ≤1 verified alternate (lemma or alias), never invented free-form synonyms/hyponyms.</summary>
public static class PolarKeyRetry
{
    /// <param name="primary">The key that grounded (after fuzzy anchoring) but missed the store.</param>
    /// <param name="alreadyTried">Surface keys composed already (arms + prior retry) — never retried again.</param>
    public static Pick? OneVerified(string primary, Vocab.Vocab vocab, ILanguage language, EntityStore entities,
        IReadOnlyCollection<string>? alreadyTried = null)
    {
        // Only the first alternate found is returned: alias candidates win over lemma candidates,
        // and at most one key comes back per call.
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(entities);
        var lower = primary.Trim().ToLowerInvariant();
        if (lower.Length == 0)
        {
            return null;
        }

        // The primary key counts as tried, so neither alias nor lemma search can hand back the key
        // that just missed; the set ignores case.
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { lower };
        if (alreadyTried is not null)
        {
            foreach (var t in alreadyTried)
            {
                // Null or empty entries in the caller's list are skipped, not added to the tried
                // set.
                if (!string.IsNullOrEmpty(t))
                {
                    tried.Add(t);
                }
            }
        }

        if (TryAliasAlternate(lower, vocab, entities, tried) is { } alias)
        {
            return alias;
        }

        if (TryLemmaAlternate(lower, vocab, language, tried) is { } lemma)
        {
            return lemma;
        }

        return null;
    }

    public static Tracing.InferenceRecord ToInference(Pick pick, string conclusion) =>
        new(Tracing.ReasoningMode.Polar,
            ["primary key \"" + pick.Primary + "\" missed", $"verified alternate \"{pick.Alternate}\" ({pick.Kind})"],
            [pick.Evidence],
            conclusion,
            "polar miss → one verified alternate key (alias/lemma); never invent free synonyms (F2 #201)");

    private static Pick? TryAliasAlternate(string lower, Vocab.Vocab vocab, EntityStore entities, HashSet<string> tried)
    {
        // Probe the grounded token itself, then each alias token as a KEY — the compose slice `… is NAME`
        // resolves by MatchEntity surface lookup, which folds aliases.
        if (!vocab.TryGetId(lower, out var surfaceId))
        {
            return null;
        }

        // Generation 0 is the surface-generation key the entity store resolves against; another
        // generation would miss the entity.
        var eid = entities.Resolve(Tokens.TokenId.From(surfaceId, 0));
        if (eid is not { } id)
        {
            return null;
        }

        var e = entities.Get(id);
        if (e is null)
        {
            return null;
        }

        // The canonical comes first, so when it differs from the primary and is untried it is
        // preferred over any alias.
        foreach (var tid in AliasTokens(e))
        {
            var surface = SurfaceOf(tid, vocab);
            // Out-of-range token ids give an empty surface and are skipped rather than proposed as
            // a key.
            if (surface.Length == 0 || tried.Contains(surface))
            {
                continue;
            }

            // Evidence names the canonical surface, so the inference trace shows which entity row
            // justified the alternate.
            return new Pick(lower, surface, "alias", "entity alias of " + SurfaceOf(e.Canonical, vocab));
        }

        return null;
    }

    private static IEnumerable<Tokens.TokenId> AliasTokens(Entity entity)
    {
        yield return entity.Canonical;
        foreach (var a in entity.Aliases)
        {
            // Aliases equal to the canonical are skipped so the same token is not yielded twice.
            if (a != entity.Canonical)
            {
                yield return a;
            }
        }
    }

    /// <summary>Canonical surface at the token's SURFACE-generation key (same convention as the entity store).</summary>
    private static string SurfaceOf(Tokens.TokenId tid, Vocab.Vocab vocab)
    {
        var sid = tid.SurfaceId;
        // Surfaces are lowercased to match the lowercased primary and tried keys; a stale id past
        // the vocab end yields an empty string.
        return sid < (uint)vocab.Count ? vocab.Surface(sid).ToLowerInvariant() : string.Empty;
    }

    private static Pick? TryLemmaAlternate(string lower, Vocab.Vocab vocab, ILanguage language, HashSet<string> tried)
    {
        if (vocab.TryGetId(lower, out var id))
        {
            var lemma = vocab.Lemma(id);
            // A lemma is offered only when it differs from the primary and is itself a vocab
            // entry, so no invented form is ever queried.
            if (lemma.Length > 0 && !string.Equals(lemma, lower, StringComparison.OrdinalIgnoreCase)
                                  && KnownInVocab(lemma) && !tried.Contains(lemma))
            {
                return new Pick(lower, lemma.ToLowerInvariant(), "lemma", "vocab lemma of " + lower);
            }
        }

        // Singularization runs even when the primary is unknown to vocab; the result still must be
        // a known, untried, different word.
        var singular = language.SingularizeNoun(lower, KnownInVocab).ToLowerInvariant();
        return !string.Equals(singular, lower, StringComparison.Ordinal) && KnownInVocab(singular) && !tried.Contains(singular)
            ? new Pick(lower, singular, "lemma", "singular lemma of " + lower)
            : null;

        bool KnownInVocab(string w) => vocab.TryGetId(w, out _);
    }

    /// <param name="Evidence">Verified alt-key basis (lemma table / alias row) for inference/snapshot — never LLM-authored.</param>
    public sealed record Pick(string Primary, string Alternate, string Kind, string Evidence);
}
