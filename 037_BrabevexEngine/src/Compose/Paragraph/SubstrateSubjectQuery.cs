using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Subject-keyed retrieval shared by every prose-from-substrate path. Subjects
/// are stored in graph form — compound display (<c>"italian spy agency"</c>),
/// entity id (<c>e9</c>), or proper-noun head / compound with the <em>same
/// head</em> (<c>"mi6"</c> ↔ <c>"mi6 is a british intelligence agency."</c>).
/// Template queries use the full sentence subject; NL composers taking only
/// the first noun phrase must go through here to stay aligned.
/// </summary>
public static class SubstrateSubjectQuery
{
    /// <summary>Immutable bundle of the seven collaborators every retrieval pass threads together.</summary>
    public sealed record Context(
        Substrate.GrammarTriples.Store Store,
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        ILanguage Language,
        /// <summary>Factorised oracle for prosody-verified picks — bridge-LM nominated in the worker composition root (<c>--judge=bridgelm</c>).</summary>
        NgramOracle? VerifyOracle = null,
        /// <summary>Context-conditioned fluency judge for adversarial fluency gates — bridge-LM, phrase-keyed.</summary>
        INgramOracle? JudgeOracle = null,
        /// <summary>Category-listing output quality: source-quality head selection, dedup, no lexical garbage (<c>--category-quality=bridgelm</c>).</summary>
        bool CategoryQualityGate = false,
        /// <summary>Per-fact source-tier + recency strength (<c>--tier-weight=bridgelm</c>).</summary>
        FactStrengthStore? FactStrengths = null,
        /// <summary>A4 windowed co-occurrence PMI — predicate narrowing for lens/index/column predicates.</summary>
        IWindowedCooccurrence? Windowed = null)
    {
        /// <summary>
        /// With no judge oracle configured, fluency judging falls back to the plain n-gram oracle,
        /// so callers never see a null judge.
        /// </summary>
        internal INgramOracle Judge => JudgeOracle ?? NgramOracle;

        /// <summary>
        /// Both adapters pass JudgeOracle rather than Judge, so a null judge stays null in the
        /// downstream contexts.
        /// </summary>
        public RecordPredicates.Context AsPredicateContext() =>
            new(Vocab, Compounds, Entities, Articles, NgramOracle, Language, JudgeOracle);

        public ArticleResolver.Context AsResolverContext() =>
            new(Vocab, Compounds, Entities, Articles, NgramOracle, Language, JudgeOracle);
    }

    /// <summary>
    /// Ordered query keys for <paramref name="subj"/>: compound / entity first,
    /// then the full surface when distinct.
    /// </summary>
    internal static List<string> ResolveSubjectKeys(Context ctx, string subj, string lower)
    {
        // The compound display wins over the bare vocab word; the head lookup below runs only when
        // the compound path resolves no entity.
        string? entityKey = null;
        if (ctx.Compounds.TryLookup(lower) is { } compoundId
            && ctx.Entities.Resolve(TokenId.From(compoundId, 0)) is { } bySurface)
            entityKey = $"e{bySurface.Value}";
        if (entityKey is null && ctx.Vocab.TryGetId(lower, out uint headVocabId)
            && ctx.Entities.Resolve(TokenId.From(headVocabId, 0)) is { } byHead)
            entityKey = $"e{byHead.Value}";
        // With no entity found, the key is the lowercased surface itself, and the check below
        // keeps it from being added twice.
        entityKey ??= lower;

        var keys = new List<string>();
        // An entity surrogate goes first so e-keyed seed facts lead the hit list; an empty
        // lowercased subject adds no entity key.
        if (entityKey.Length > 0 && entityKey != lower)
            keys.Add(entityKey);
        if (!keys.Contains(lower))
            keys.Add(lower);

        // Suffix extension: a longer proper-noun compound that ends with this
        // bare query word — "fictional MI6" when the subject is just "MI6".
        foreach (string word in subj.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string wordLower = word.ToLowerInvariant();
            // The whole query equals this word, so there is no longer compound to extend; a
            // single-word subject skips every iteration here.
            if (wordLower == lower)
                continue;
            if (!lower.EndsWith(wordLower, StringComparison.Ordinal))
                continue;
            // Example: lower "fictional mi6" and word "mi6" give prefix "fictional ", which ends
            // in a space and so counts as a whole word; "xmi6" gives prefix "x" and is rejected.
            string prefix = lower[..^wordLower.Length];
            if (prefix.Length > 0 && !prefix.EndsWith(' '))
                continue; // not a whole-word suffix
            // Only proper nouns qualify, so common trailing words such as "agency" never pull in
            // unrelated subjects.
            if (!ctx.Vocab.TryGetId(wordLower, out uint suffixVocabId)
                || ctx.Vocab.Class(suffixVocabId) != OpClass.ProperNoun)
                continue;
            if (!keys.Contains(wordLower))
                keys.Add(wordLower);
            EntityId? suffixEntityByDisplay = null;
            // As at the top, a compound entity is preferred to the plain vocab entity for the same
            // word.
            if (ctx.Compounds.TryLookup(wordLower) is { } suffixDisplayCompoundId
                && ctx.Entities.Resolve(TokenId.From(suffixDisplayCompoundId, 0)) is { } byDisplay)
                suffixEntityByDisplay = byDisplay;
            if (suffixEntityByDisplay is null
                && ctx.Entities.Resolve(TokenId.From(suffixVocabId, 0)) is { } exactEntity)
                suffixEntityByDisplay = exactEntity;
            if (suffixEntityByDisplay is { } wordEntity)
            {
                string surrogate = $"e{wordEntity.Value}";
                if (!keys.Contains(surrogate))
                    keys.Add(surrogate);
            }
        }

        // Affix extension through the reasoner's compound resolver: a
        // single bare noun often denotes a recorded multi-word compound that
        // merely extends it ("terror" ~ "act of terrorism"). Resolution keys
        // on the SURFACE only — the worker callers hold no loaded code graph
        // (the profile-carried store is an ephemeral empty), so an
        // Entities-only resolution misses every recorded multi-word compound.
        if (!lower.Contains(' ')
            && ReasonerKeys.ResolveCompoundByAffix(lower, ctx.Compounds, ctx.Articles, ctx.NgramOracle) is { } compoundTid)
        {
            // A bare word with at least the compound's fact mass keeps its own facts; the compound
            // key is then never added.
            if (!BareSubjectOutweighsCompound(ctx, lower, compoundTid)
                && ctx.Compounds.Get(compoundTid.SurfaceId)?.Display.ToLowerInvariant() is { } compoundDisplay
                && RecordPredicates.IsNameExtensionCompound(lower, compoundDisplay, ctx.AsPredicateContext()))
            {
                if (!keys.Contains(compoundDisplay))
                    keys.Add(compoundDisplay);
                if (ctx.Entities.Resolve(compoundTid) is { } compoundEntity)
                {
                    string surrogate = $"e{compoundEntity.Value}";
                    if (!keys.Contains(surrogate))
                        keys.Add(surrogate);
                }
            }
        }
        return keys;
    }

    /// <summary>
    /// The bare noun denotes a compound of the same head ("mongolia" ~
    /// "mongolian revolutionary front" — see DrinksSubjectResolutionProof) —
    /// prefer it only when it carries at least as much PROJECTED fact mass as
    /// the compound: subject resolution stays a fact count, never an
    /// identity table (a bare noun with an equal-or-heavier fact count than
    /// the compound — "dream" 31 ≥ "dream sequence" 30 — or a thinner but
    /// consistently ProseTruePart-worded subject set — "volkswagen"
    /// (manufacturer) 10001 over "volkswagen golf" (model) 7294, the golf
    /// mass being mostly wording-mismatched binary-profile Contains rows —
    /// entity-4256; binary subjects like "guatemala" vs
    /// "guatemala city" face the same question).
    /// </summary>
    internal static bool BareSubjectOutweighsCompound(Context ctx, string bare, TokenId compoundTid)
    {
        // A word missing from the vocab still counts surface-keyed facts; only the surrogate arm
        // is skipped.
        TokenId? bareTid = ctx.Vocab.TryGetId(bare, out uint bv)
            ? TokenId.From(bv, 0) : (TokenId?)null;
        int bareMass = FactMass(ctx, bare, bareTid);
        // With no facts of its own, the bare word never outweighs anything, so extension proceeds
        // even when the compound is also empty.
        if (bareMass == 0)
            return false;
        string? compoundSurface = ctx.Compounds.Get(compoundTid.SurfaceId)?.Display.ToLowerInvariant();
        // A compound with no display row still counts its surrogate facts, because FactMass skips
        // only the surface arm on null.
        int compoundMass = FactMass(ctx, compoundSurface, compoundTid);
        // Equal mass -> the bare subject: it is the word the paragraph uses
        // ("Dream is a non-rapid-eye-movement sleep state..."), while
        // preferring the affix-extended compound wore "Dream sequence is a
        // sequence of visual patterns experienced in a dream" over Dream's
        // own facts (entity-4202 — same named-concept-vs-longer-compound
        // shape as the transport fix).
        return bareMass >= compoundMass;
    }

    /// <summary>Fact mass across both storage paths — surface-keyed and e-surrogate — matching the two-path gather in <see cref="GatherHits"/>.</summary>
    private static int FactMass(Context ctx, string? surface, TokenId? tid)
    {
        // Example: 20 surface rows plus 11 under the surrogate give 31, the same two paths
        // GatherHits reads.
        int mass = 0;
        if (surface is not null && ctx.Store.BySubj.TryGetValue(surface, out var bySurface))
            mass += bySurface.Count;
        if (tid is { } t && ctx.Entities.Resolve(t) is { } eid)
        {
            string surrogate = $"e{eid.Value}";
            if (ctx.Store.BySubj.TryGetValue(surrogate, out var bySurrogate))
                mass += bySurrogate.Count;
        }
        return mass;
    }

    /// <summary>
    /// Gathers and de-duplicates retrieval hits across the resolved keys.
    /// Each key may live under BOTH storage paths — prose writes are
    /// surface-keyed, seed/erudition writes are e-surrogate-keyed — so every
    /// key is queried via <see cref="GrammarTriples.Store.Query"/>, plus
    /// <see cref="GrammarTriples.Store.QueryBySurface"/> for surface-shaped
    /// keys (entity-3156: "Tokyo is the capital of Japan." lives
    /// surface-keyed while the e-surrogate arm found only the Subject Path).
    /// </summary>
    internal static List<Record> GatherHits(Context ctx, IReadOnlyList<string> keys)
    {
        var hits = new List<Record>();
        // Record equality dedups across keys and both query arms, and the list keeps the order of
        // first arrival, which follows key order.
        var seen = new HashSet<Record>();
        foreach (string key in keys)
        {
            foreach (var r in ctx.Store.Query(key))
                if (seen.Add(r))
                    hits.Add(r);
            // Keys shaped "e" followed by digits only skip the surface query, since a surrogate
            // never appears as prose.
            if (IsEntityKey(key))
                continue; // already an exact subject query above
            foreach (var r in ctx.Store.QueryBySurface(key))
                if (seen.Add(r))
                    hits.Add(r);
        }
        return hits;
    }

    /// <summary>
    /// Plain "e" and words like "eagle" fail the digit test and so are treated as surfaces.
    /// </summary>
    private static bool IsEntityKey(string key)
        => key.Length > 1 && key[0] == 'e'
           && key.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Replaces the first noun phrase in a template-composed fact sentence with
    /// the caller's NL subject spelling ("larissa" → "Larissa is …").
    /// When <paramref name="pronoun"/> is set — worker follow-ups, where the
    /// utterance names the subject by pronoun — that token is replaced instead.
    /// </summary>
    internal static string SubstituteLeadingSubject(
        string sentence,
        IReadOnlyList<string> keys,
        string? pronoun = null)
    {
        // With only surrogate keys there is no reader spelling, so the sentence returns unchanged.
        string? query = FirstSurfaceKey(keys);
        if (query is null)
            return sentence;

        // The pronoun match is case-insensitive and whole-word, so "it" does not match inside
        // "with".
        if (!string.IsNullOrEmpty(pronoun)
            && FindWholeWord(sentence, pronoun) is { } pronounAt and >= 0)
            return sentence[..pronounAt] + query + sentence[(pronounAt + pronoun.Length)..];

        // Without the pronoun, only the first token is swapped; a multi-word template subject
        // leaves its later words in place. A sentence with no space, or one starting with a space,
        // is left as is.
        int firstSpace = sentence.IndexOf(' ');
        if (firstSpace > 0)
            return query + sentence[firstSpace..];

        return sentence;
    }

    private static string? FirstSurfaceKey(IReadOnlyList<string> keys)
    {
        foreach (string key in keys)
        {
            if (key.Length == 0)
                continue;
            // This looser test than IsEntityKey skips "e1x" too, so it also rejects any e-digit
            // key as prose.
            if (key.Length > 1 && key[0] == 'e' && char.IsDigit(key[1]))
                continue; // entity surrogate — not reader prose
            return key;
        }
        return null;
    }

    private static int FindWholeWord(string text, string word)
    {
        int start = 0;
        // The loop stops once the remaining text is shorter than the word; an empty word matches
        // at zero.
        while (start <= text.Length - word.Length)
        {
            int at = text.IndexOf(word, start, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return -1;
            bool leftOk = at == 0 || !char.IsLetter(text[at - 1]);
            int end = at + word.Length;
            bool rightOk = end >= text.Length || !char.IsLetter(text[end]);
            if (leftOk && rightOk)
                return at;
            start = at + 1;
        }
        return -1;
    }

    internal static string ObjHeadKey(Record r)
    {
        // A record with no object returns an empty head, so callers group all object-less records
        // together.
        if (r.Obj is null)
            return string.Empty;
        string surface = r.Obj.Surface;
        string? lastWord = null;
        int start = -1;
        // Running to Length inclusive closes a word that ends the string. Example: "Secret
        // Intelligence Service." gives "service".
        for (int i = 0; i <= surface.Length; i++)
        {
            bool isAlnum = i < surface.Length && char.IsLetterOrDigit(surface[i]);
            if (isAlnum)
            {
                if (start < 0)
                    start = i;
            }
            else if (start >= 0)
            {
                lastWord = surface[start..i];
                start = -1;
            }
        }
        // Head = last whole alphanumeric word, lowercased.
        return lastWord?.ToLowerInvariant() ?? string.Empty;
    }
}
