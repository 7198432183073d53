using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Extract v3 knowledge triples from ASE chunks. One sentence yields
/// at most one triple: the first NP is
/// the subject; the predicate joins the verb's surface with the
/// following complement chunk.
/// </summary>
/// <remarks>
/// <para>
/// Chunk-driven extraction shape:
/// <list type="bullet">
/// <item>Subject: first <see cref="ChunkKind.NP"/>'s surface (verbatim).</item>
/// <item>Verb: the first <see cref="ChunkKind.VP"/> chunk after the subject
/// — the word at its head position (or the last word if the head index
/// falls outside) supplies the verb lemma.</item>
/// <item>Object: the first <see cref="ChunkKind.NP"/>,
/// <see cref="ChunkKind.AP"/> or <see cref="ChunkKind.PP"/> after the
/// verb chunk.</item>
/// </list>
/// Sentences without a subject NP or a following VP yield no triple.
/// </para>
/// <para>
/// Verb-lemma derivation: when the verb token is a copula (per
/// <c>ILanguage.CopulaVerbs</c>), the lemma is always <c>be</c>. For
/// non-copula verbs we use the vocab's lemma column when present
/// (<see cref="Vocab.Vocab.Lemma"/>) or the inline surface otherwise.
/// </para>
/// </remarks>
public sealed class TripleExtractor
{
    private readonly ILanguage _language;
    private readonly Vocab.Vocab _vocab;

    public TripleExtractor(Vocab.Vocab vocab, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);
        _vocab = vocab;
        _language = language;
    }

    /// <summary>
    /// Extract the <see cref="Triple"/> of the sentence. The current
    /// dispatch shape produces one triple
    /// at most (subject = first NP, predicate = first VP + following
    /// complement).
    /// </summary>
    /// <param name="chunks">Top-level chunks of the sentence (no PPs/APs of the parent). The first <see cref="ChunkKind.NP"/> is the subject; the first <see cref="ChunkKind.VP"/> after it is the verb.</param>
    /// <param name="sentenceIndex">Which sentence in the dialogue (0-based).</param>
    public IReadOnlyList<Triple> Extract(IReadOnlyList<Chunk> chunks, int sentenceIndex)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        List<Triple> result = new();
        if (chunks.Count == 0)
        {
            return result;
        }

        // Locate subject NP and verb VP.
        Chunk? subjectChunk = chunks.FirstOrDefault(c => c.Kind == ChunkKind.NP);
        if (subjectChunk is null)
        {
            return result;
        }

        // Reference IndexOf works because FirstOrDefault returned this same element; a Chunk
        // record with equal values earlier in the list would also match, but the first NP is the
        // first such element anyway.
        int subjIndex = chunks.ToList().IndexOf(subjectChunk);
        if (subjIndex < 0)
        {
            return result;
        }

        // First VP after the subject.
        Chunk? verbChunk = null;
        for (int i = subjIndex + 1; i < chunks.Count; i++)
        {
            if (chunks[i].Kind == ChunkKind.VP)
            {
                verbChunk = chunks[i];
                break;
            }
        }
        if (verbChunk is null)
        {
            return result;
        }

        string verbHeadSurface = ResolveVerbSurface(verbChunk);
        // Copula matching ignores case, so "Is" at the start of a sentence still maps to "be".
        bool isCopula = _language.CopulaVerbs.Contains(verbHeadSurface, StringComparer.OrdinalIgnoreCase);
        string verbLemma = LemmaFor(verbHeadSurface, isCopula);

        // Always at least subjIndex + 1, since verbChunk was found by the forward scan.
        int verbIndex = chunks.ToList().IndexOf(verbChunk);

        // Find complement chunk after the verb: first NP, AP, or PP.
        Chunk? complement = null;
        for (int i = verbIndex + 1; i < chunks.Count; i++)
        {
            Chunk c = chunks[i];
            // Only the first NP, AP or PP after the verb is used; any later chunks do not affect
            // the triple.
            if (c.Kind == ChunkKind.NP || c.Kind == ChunkKind.AP || c.Kind == ChunkKind.PP)
            {
                complement = c;
                break;
            }
        }

        TripleEntity subjectEntity = new(subjectChunk.Surface, EntityId: null);

        // Copula sentences never reach the Did/DidIntrans branches: "X is Y" becomes a class or
        // attribute fact, not an action.
        if (isCopula)
        {
            // No complement → Attr with no Object entity.
            // PP → AtLoc, AP → Attr, NP → IsA.
            if (complement is null)
            {
                result.Add(new Triple
                {
                    Subject = subjectEntity,
                    Relation = TripleRelation.Attr,
                    Verb = verbLemma,
                    SentenceIndex = sentenceIndex,
                });
                return result;
            }
            TripleRelation rel = complement.Kind switch
            {
                ChunkKind.PP => TripleRelation.AtLoc,
                ChunkKind.AP => TripleRelation.Attr,
                _ => TripleRelation.IsA,
            };
            result.Add(new Triple
            {
                Subject = subjectEntity,
                Relation = rel,
                Verb = verbLemma,
                Object = new TripleEntity(StripLeadingDeterminer(complement), null, null, 0),
                SentenceIndex = sentenceIndex,
            });
            return result;
        }

        // Non-copula verbs.
        if (complement is null || complement.Kind != ChunkKind.NP)
        {
            // Intransitive: "X slept"
            result.Add(new Triple
            {
                Subject = subjectEntity,
                Relation = TripleRelation.DidIntrans,
                Verb = verbLemma,
                SentenceIndex = sentenceIndex,
            });
            return result;
        }

        result.Add(new Triple
        {
            Subject = subjectEntity,
            Relation = TripleRelation.Did,
            Verb = verbLemma,
            Object = new TripleEntity(StripLeadingDeterminer(complement), null, null, 0),
            SentenceIndex = sentenceIndex,
        });
        return result;
    }

    /// <summary>
    /// Resolve the verb-head surface for a VP chunk. The chunker's
    /// <see cref="Chunk.HeadIndex"/> carries the absolute token
    /// index; we look up the matching token inside the chunk's local
    /// list. Off-by-bounds — fall back to the chunk's last token
    /// (the ASE-side convention for compound-verb RHS).
    /// </summary>
    private string ResolveVerbSurface(Chunk vp)
    {
        // Min clamps a head past the chunk end to the last token; a negative result (head before
        // Start) is corrected just below.
        int localHead = Math.Min(vp.HeadIndex - vp.Start, vp.Tokens.Count - 1);
        if (localHead < 0)
        {
            localHead = vp.Tokens.Count - 1;
        }
        // Chunk Surface is the joined span text; split and index by
        // local position. Cheaper than re-stringifying TokenId lists.
        string[] parts = vp.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }
        // Word index and token index can differ when a token's surface contains spaces; Min keeps
        // the index within the split words.
        return parts[Math.Min(localHead, parts.Length - 1)];
    }

    private string LemmaFor(string verbSurface, bool isCopula)
    {
        if (verbSurface.Length == 0)
        {
            return string.Empty;
        }
        if (isCopula)
        {
            return "be";
        }
        // Vocab-known surface: prefer the per-row Lemma column when
        // present (corpus-time morphological decomposer).
        if (_vocab.TryGetId(verbSurface.ToLowerInvariant(), out uint sid))
        {
            string? lemma = _vocab.Lemma(sid);
            if (!string.IsNullOrEmpty(lemma))
            {
                return lemma;
            }
        }
        // Fallback: the language's verb lemmatizer, with higher
        // precedence than naive suffix-strip.
        string lower = verbSurface.ToLowerInvariant();
        string? irregular = _language.LemmatizeVerb(lower, w =>
            _vocab.TryGetId(w, out _));
        if (irregular is not null)
        {
            return irregular;
        }
        // Last-resort: strip a single common -ied/-ed/-ing suffix.
        if (lower.EndsWith("ied", StringComparison.Ordinal) && lower.Length > 3)
        {
            return lower[..^3] + "y";
        }
        if (lower.EndsWith("ed", StringComparison.Ordinal) && lower.Length > 2)
        {
            return lower[..^2];
        }
        if (lower.EndsWith("ing", StringComparison.Ordinal) && lower.Length > 3)
        {
            // No e-restoration or double-consonant handling: "running" becomes "runn".
            return lower[..^3];
        }
        return lower;
    }

    /// <summary>
    /// Drop a single leading "a"/"an"/"the" from a chunk surface. The
    /// chunker keeps determiners attached inside the NP node, but
    /// substrate Object entities should carry the bare noun so
    /// palace dedup keys on "cat" rather than "a cat".
    /// </summary>
    private static string StripLeadingDeterminer(Chunk chunk)
    {
        string[] parts = chunk.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A one-word surface is returned unchanged even if it is a determiner, so the object is
        // never empty.
        if (parts.Length > 1)
        {
            string first = parts[0];
            if (first.Equals("a", StringComparison.OrdinalIgnoreCase)
                || first.Equals("an", StringComparison.OrdinalIgnoreCase)
                || first.Equals("the", StringComparison.OrdinalIgnoreCase))
            {
                return string.Join(' ', parts.Skip(1));
            }
        }
        return chunk.Surface;
    }
}
