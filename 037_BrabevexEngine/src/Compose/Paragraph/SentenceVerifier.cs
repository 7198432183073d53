using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>Re-read a composed/derived sentence through the SAME extractor and check its triples against the subject's `gram` facts.</summary>
public static class SentenceVerifier
{
    /// <summary>The verifier context: everything the single-sentence verify/drift check reads.</summary>
    /// <param name="Store">The grammar-triple store.</param>
    /// <param name="Vocab">Token interner.</param>
    /// <param name="Compounds">Compound store (the derived compounds a token may name).</param>
    /// <param name="Entities">Entity store (the entities a token may name).</param>
    /// <param name="NgramOracle">Frequency oracle.</param>
    /// <param name="Language">The language seam: verb lemmatizer, word splitter, sentence splitter.</param>
    /// <param name="JudgeOracle">An optional separate oracle for the judge tier. `null` ⇒ falls back to <see cref="NgramOracle"/>.</param>
    public sealed record Context(
        Substrate.GrammarTriples.Store Store,
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        Substrate.NgramOracle NgramOracle,
        Language.ILanguage Language,
        Substrate.INgramOracle? JudgeOracle = null)
    {
        /// <summary>The oracle the extraction judge tier reads: <see cref="JudgeOracle"/> when given, else the word oracle.</summary>
        internal Substrate.INgramOracle Judge => JudgeOracle ?? NgramOracle;
    }

    /// <summary>Re-read a composed/derived sentence through the SAME extractor and check its triples against the subject's `gram` facts.</summary>
    /// <remarks>A non-null extraction skip reason → <see cref="VerifyVerdict.Drift"/>; no triples → <see cref="VerifyVerdict.NoTriples"/>. A triple whose subject is neither a pronoun nor one of the subject keys (whole key, same final word, or the `e{id}` entity key) is skipped and remembered as a `subj:` drift. A triple whose (relation, verb, object) edge no stored row backs is a drift; the first such edge is reported. The result is <see cref="VerifyVerdict.Backed"/> only when at least one edge is backed and no edge drifts.</remarks>
    /// <param name="ctx">The store/vocab/compounds/entities/oracle/language (incl. judge oracle).</param>
    /// <param name="sentence">The composed sentence text.</param>
    /// <param name="subjectKeys">The bounty key plus its content-word head ("e12", "new york").</param>
    /// <returns>`Backed` | `Drift` | `NoTriples`; the CALLER decides what to do with a non-backed line.</returns>
    public static VerifyVerdict VerifyComposedSentence(
        Context ctx, string sentence, IReadOnlyList<string> subjectKeys)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(subjectKeys);

        // Step 1: re-read through the SAME extractor the grammar pass uses.
        var (triples, skipped) = ExtractComposedTriples(ctx, sentence, subjectKeys);
        if (skipped is not null)
        {
            return new VerifyVerdict.Drift(skipped);
        }

        if (triples.Count == 0)
        {
            return new VerifyVerdict.NoTriples();
        }

        // Step 2 — QUERY the subject's grammar-triple rows once: the key's own rows, and
        // its WORD rows when the key is not an entity key (`big apple`→`city`).
        var rows = new List<GrammarTriples.Record>();
        foreach (string key in subjectKeys)
        {
            rows.AddRange(ctx.Store.Query(key));
            // Entity keys like `e12` have no word rows; surface lookup is only for phrase keys
            // such as `big apple`.
            if (!IsEntityKey(key))
            {
                rows.AddRange(ctx.Store.QueryBySurface(key)); // the word rows are the same fact
            }
        }

        // Step 3 — EDGE-PRIMARY: an extracted (subject, relation, verb)'s object backed by a fact is
        // backed; the FIRST triple with no backing fact is the reported drift. A subject with NO rows
        // at all leaves every edge not-backed → `Drift` over the line — NEVER `Backed`.
        bool backed = false;
        string? drift = null;
        string? firstDrift = null;
        string? driftObject = null;
        foreach (Triple triple in triples)
        {
            // Lower-cased and trimmed so the whole-key and rightmost-word comparisons below see
            // the same form the keys use; a multi-word subject is never taken as a pronoun.
            string subjectToken = triple.Subject.Surface.Trim().ToLowerInvariant();
            string[] subjectWords =
                subjectToken.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A pronoun subject skips the subject-key check entirely and goes straight to edge
            // backing, since it carries no name to compare.
            bool subjectIsPronoun = subjectWords.Length == 1
                && ctx.Vocab.TryGetId(subjectToken, out uint subjectTokenId)
                && ctx.Vocab.Class(subjectTokenId) == OpClass.Pron;
            if (!subjectIsPronoun)
            {
                // The extractor's subject must be ONE of the line's own subject keys: the whole-key
                // equality, the RIGHTMOST-word equality (a bare HEAD `Giants` for the key
                // `big apple Giants` counts as the same subject), or the `e{id}` entity key.
                bool nameMatch = false;
                bool rightmostMatch = false;
                string verifyTail = subjectWords.Length > 0 ? subjectWords[^1] : string.Empty;
                foreach (string key in subjectKeys)
                {
                    if (string.Equals(key, subjectToken, StringComparison.OrdinalIgnoreCase))
                    {
                        nameMatch = true;
                    }

                    // Once a rightmost match is found, or the subject has no words, only the
                    // whole-key equality is still worth testing for the remaining keys.
                    if (rightmostMatch || verifyTail.Length == 0)
                    {
                        continue;
                    }

                    string[] keyWords = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string keyTail = keyWords.Length > 0 ? keyWords[^1] : string.Empty;
                    if (keyTail.Length > 0
                        && string.Equals(verifyTail, keyTail, StringComparison.OrdinalIgnoreCase))
                    {
                        rightmostMatch = true;
                    }
                }

                bool idMatch = false;
                EntityId? subjectEntity = triple.Subject.EntityId;
                if (subjectEntity is { } subjectEntityId)
                {
                    string entityKeyForm = $"e{subjectEntityId.Value}";
                    foreach (string key in subjectKeys)
                    {
                        if (key == entityKeyForm)
                        {
                            idMatch = true;
                            break;
                        }
                    }
                }

                if (!nameMatch && !rightmostMatch && !idMatch)
                {
                    // A mismatched subject is remembered but not counted as an edge drift, so a
                    // line whose only triples have foreign subjects ends as Drift with this
                    // `subj:` reason rather than Backed.
                    firstDrift ??= "subj:" + subjectToken;
                    continue;
                }
            }

            // The OBJ surface and its LAST word (a containment test, same shape as the subject check).
            string objSurface = triple.Object?.Surface.ToLowerInvariant() ?? string.Empty;
            string verb = triple.Verb.ToLowerInvariant();
            bool edgeBacked = false;
            string[] words = objSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string objWord = words.Length > 0 ? words[^1] : string.Empty;

            // The PRIMARY edge is (subject, relation, verb); the verb check is RELAXED for
            // `IsA` and `Attr` edges.
            bool verbRelaxed = triple.Relation == TripleRelation.IsA
                || triple.Relation == TripleRelation.Attr;
            // Rows are the union across every subject key and may repeat; a duplicate row only
            // costs a second comparison, since the first match breaks out.
            foreach (GrammarTriples.Record row in rows)
            {
                if (row.Relation != triple.Relation)
                {
                    continue;
                }

                // IsA and HasProperty edges ignore the verb, so `is a city` and `was a city` back
                // each other.
                if (!verbRelaxed && !string.Equals(row.Verb, verb, StringComparison.OrdinalIgnoreCase))
                {
                    // A raw-equality miss LEMMATISES the stored verb through the language seam and retries.
                    string? verbLemma = ctx.Language.LemmatizeVerb(
                        row.Verb.ToLowerInvariant(), s => ctx.Vocab.TryGetId(s, out _));
                    if (verbLemma is null
                        || !string.Equals(verbLemma, verb, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                }

                // Both object sides reduce to their last word so `output` and `output range` share
                // the head `output`; two empty objects match through the exact-equality test.
                string factObjSurface = row.Obj?.Surface.ToLowerInvariant() ?? string.Empty;
                string[] factWords = factObjSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string factObjWord = factWords.Length > 0 ? factWords[^1] : string.Empty;

                // (a) exact object match; (b) the OBJ surfaces share the final-word head
                // (`output` ~ `output range`); (c) for relaxed and `About` edges, every object word
                // is contained in the fact's object words.
                if (factObjSurface == objSurface
                    || (objWord.Length > 0 && objWord == factObjWord)
                    || ((verbRelaxed || triple.Relation == TripleRelation.About)
                        && words.Length > 0 && words.All(w => factWords.Contains(w))))
                {
                    edgeBacked = true;
                    break;
                }
            }

            if (edgeBacked)
            {
                backed = true;
                continue;
            }

            // Only the first unbacked edge is reported; later ones are ignored but still keep the
            // verdict at Drift.
            drift ??= $"{triple.Relation}/{verb}/{objSurface}";
            // An empty object leaves driftObject null rather than an empty string.
            driftObject ??= objSurface.Length > 0 ? objSurface : null;
            firstDrift ??= drift;
        }

        // One drifting edge outweighs any number of backed ones; with no backed edge at all the
        // fallback reason is the `subj:` drift, or empty when none was recorded.
        return backed && drift is null
            ? new VerifyVerdict.Backed()
            : new VerifyVerdict.Drift(drift ?? firstDrift ?? string.Empty, driftObject);
    }

    /// <summary>Re-read a composed sentence through the SAME extractor and project its triples.</summary>
    /// <remarks>The composed sentence is fed to the extractor WITHOUT a sentence break: its first split sentence (or the whole text when the splitter yields none) is extracted. A sentence with no words yields no triples. The skip reason is `null` (verification ran).</remarks>
    /// <param name="ctx">The store/vocab/compounds/entities/oracle/language (incl. judge oracle).</param>
    /// <param name="sentence">The composed sentence text.</param>
    /// <param name="subjectKeys">The bounty key plus its content-word head.</param>
    /// <returns>The re-extracted triples (empty when the sentence carries no content) + the skip reason.</returns>
    internal static (IReadOnlyList<Triple> Triples, string? Skipped) ExtractComposedTriples(
        Context ctx, string sentence, IReadOnlyList<string> subjectKeys)
    {
        IReadOnlyList<string> sentences = ctx.Language.SplitSentences(sentence);
        // Only the first split sentence is checked, so anything after a sentence break in the
        // composed text is never verified.
        string targetSentence = sentences.Count > 0 ? sentences[0] : sentence;
        if (ctx.Language.SplitWords(targetSentence).Count == 0)
        {
            return (Array.Empty<Triple>(), null);
        }

        // The extractor anchors its subject on the first subject key (the bounty's key).
        string subjectBase = subjectKeys.Count > 0 ? subjectKeys[0] : string.Empty;
        var units = Brabevex.Engine.Ingest.SentenceExtraction.Extract(new Brabevex.Engine.Ingest.ExtractionRequest(
            Text: targetSentence,
            Vocab: ctx.Vocab,
            Compounds: ctx.Compounds,
            Entities: ctx.Entities,
            Oracle: ctx.NgramOracle,
            Lang: ctx.Language,
            Subject: subjectBase,
            Drops: null));

        // The skip reason is always null here, so the caller's Drift-on-skip branch is never taken
        // through this path.
        return (units.SelectMany(static s => s.Triples).ToList(), null);
    }

    /// <summary>`e12` — an `'e' + digits`-only key (the bounty-entity-key form) that never coincides with a number surface.</summary>
    private static bool IsEntityKey(string key) =>
        key.Length > 1 && key[0] == 'e' && key.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;
}
