/*
 * Cuts a sentence, given as parallel lists of surface strings and token ids, into a flat
 * left-to-right sequence of shallow chunks. A token's class comes from the vocabulary when it
 * knows the id, and otherwise from the language's classifier; the nounish and verb-like tests add
 * participle checks on top of that class. The main loop tries the punctuation, prepositional, verb
 * and noun branches in that order. Every branch consumes at least one token, so the chunks never
 * overlap, keep input order and together cover every token.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>Shallow chunker: partial POS → chunk sequence.</summary>
public sealed class Chunker
{
    private readonly Vocab.Vocab _vocab;
    private readonly ILanguage _language;

    public Chunker(Vocab.Vocab vocab, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);
        _vocab    = vocab;
        _language = language;
    }

    /// <summary>Chunk surfaces / tokens left to right by OpClass cues.</summary>
    public IReadOnlyList<Chunk> Chunk(
        IReadOnlyList<string> surfaces,
        IReadOnlyList<TokenId> tokens)
    {
        ArgumentNullException.ThrowIfNull(surfaces);
        ArgumentNullException.ThrowIfNull(tokens);
        // The two lists are read in lockstep by index, so a length mismatch is rejected up front;
        // empty lists yield an empty chunk list.
        if (surfaces.Count != tokens.Count)
            throw new System.ArgumentException("surfaces and tokens must have the same length.");

        var chunks = new List<Chunk>();
        int n = tokens.Count;
        int i = 0;
        while (i < n)
        {
            var cls = ClassOf(surfaces[i], tokens[i]);
            // Hard and soft punctuation both become a one-token Punct chunk.
            if (cls is OpClass.PunctHard or OpClass.PunctSoft)
            {
                chunks.Add(MakeChunk(ChunkKind.Punct, surfaces, tokens, i, i + 1, head: i));
                i++;
                continue;
            }

            // Example: prep, det, adjective, noun in "in the old house" gives a PP over [0,4) with
            // head 3. A preposition followed directly by a verb gives a one-token PP headed by
            // itself. A preposition plus a determiner alone ends at the determiner.
            if (cls == OpClass.Prep)
            {
                int start = i;
                i++;
                int innerStart = i;
                if (i < n && ClassOf(surfaces[i], tokens[i]) == OpClass.Det) i++;
                while (i < n && IsNounish(surfaces[i], tokens[i])) i++;
                if (i > innerStart)
                    chunks.Add(MakeChunk(ChunkKind.PP, surfaces, tokens, start, i, head: i - 1));
                else
                    chunks.Add(MakeChunk(ChunkKind.PP, surfaces, tokens, start, start + 1, head: start));
                continue;
            }

            // This branch is tested before the noun branch because unclassified participles would
            // otherwise count as nounish. The span takes the aux run, then adverbs, then at most
            // one verb-like token, so "has quickly eaten" gives VP [0,3) with head 2; a lone verb
            // is taken by that final step.
            if (cls == OpClass.Aux || cls == OpClass.Verb
                || (cls == OpClass.Unknown
                    && (_language.IsPastParticiple(surfaces[i])
                        || _language.IsPresentParticiple(surfaces[i]))))
            {
                int start = i;
                while (i < n && ClassOf(surfaces[i], tokens[i]) == OpClass.Aux)
                    i++;
                while (i < n && ClassOf(surfaces[i], tokens[i]) == OpClass.Adverb)
                    i++;
                if (i < n && IsVerbLike(surfaces[i], tokens[i]))
                    i++;
                int head = System.Math.Max(start, i - 1);
                chunks.Add(MakeChunk(ChunkKind.VP, surfaces, tokens, start, i, head));
                continue;
            }

            // Adjectives and unclassified non-participle words count as nounish, so they start or
            // extend an NP here. The head is the last token taken, or the determiner when nothing
            // nounish follows it.
            if (cls == OpClass.Det || IsNounish(surfaces[i], tokens[i]))
            {
                int start = i;
                if (cls == OpClass.Det) i++;
                while (i < n && IsNounish(surfaces[i], tokens[i]))
                    i++;
                if (i == start)
                {
                    chunks.Add(MakeChunk(ChunkKind.Other, surfaces, tokens, start, start + 1, head: start));
                    i = start + 1;
                    continue;
                }
                chunks.Add(MakeChunk(ChunkKind.NP, surfaces, tokens, start, i, head: i - 1));
                continue;
            }

            if (cls == OpClass.Adjective)
            {
                int start = i;
                while (i < n && ClassOf(surfaces[i], tokens[i]) == OpClass.Adjective)
                {
                    i++;
                }
                chunks.Add(MakeChunk(ChunkKind.AP, surfaces, tokens, start, i, head: i - 1));
                continue;
            }

            // Anything else, such as a conjunction, a subordinator or an adverb not led by an
            // auxiliary, becomes a one-token Other chunk.
            chunks.Add(MakeChunk(ChunkKind.Other, surfaces, tokens, i, i + 1, head: i));
            i++;
        }
        return chunks;
    }

    /// <summary>
    /// The vocabulary class wins unless it is Unknown or the id is not below the vocab count; in
    /// those cases the lowercased surface is classified by the language.
    /// </summary>
    private OpClass ClassOf(string surface, TokenId token)
    {
        if ((long)token.SurfaceId < _vocab.Count)
        {
            var fromVocab = _vocab.Class(token.SurfaceId);
            if (fromVocab != OpClass.Unknown) return fromVocab;
        }
        return _language.Classify(surface.ToLowerInvariant());
    }

    private bool IsNounish(string surface, TokenId token)
    {
        var cls = ClassOf(surface, token);
        return cls is OpClass.CommonNoun or OpClass.ProperNoun or OpClass.Adjective
            || (cls == OpClass.Unknown
                && !_language.IsPastParticiple(surface)
                && !_language.IsPresentParticiple(surface));
    }

    private bool IsVerbLike(string surface, TokenId token)
    {
        var cls = ClassOf(surface, token);
        if (cls == OpClass.Verb) return true;
        if (cls == OpClass.Aux) return true;
        if (cls == OpClass.Unknown
            && (_language.IsPastParticiple(surface) || _language.IsPresentParticiple(surface)))
            return true;
        return false;
    }

    private static Chunk MakeChunk(
        ChunkKind kind,
        IReadOnlyList<string> surfaces,
        IReadOnlyList<TokenId> tokens,
        int start,
        int end,
        int head)
    {
        // The token slice is copied into a fresh array and the same surfaces are joined with
        // single spaces; Relatives keeps its empty default.
        var toks = new TokenId[end - start];
        for (int k = 0; k < toks.Length; k++) toks[k] = tokens[start + k];
        var surf = string.Join(' ', surfaces.Skip(start).Take(end - start));
        return new Chunk
        {
            Kind       = kind,
            Start      = start,
            End        = end,
            HeadIndex  = head,
            Tokens     = toks,
            Surface    = surf,
        };
    }
}
