/*
 * Turns an article's text into per-sentence triples in three passes: each sentence is
 * quality-gated, has its quoted titles and title-case runs registered as compounds, and is
 * dependency-parsed; each parse is then mapped to triples with universal and modified subjects
 * flagged; finally coreference is resolved across the whole document and surfaces are recased
 * before conversion to Triple records. One SemanticContext is shared by every sentence, so
 * per-sentence fields on it are reset before each mapping. Sentence indices count accepted
 * sentences only, not positions in the raw text.
 */
namespace Brabevex.Engine.Ingest;

using System.Collections.Immutable;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;

// Sentence-triple extraction for ingest, over the dependency parser
// (UD-style grammar → mapper). It preserves the seam's per-sentence output
// contract: one SentenceTriples per accepted sentence, hedge/universal/
// sentence-index carried on the triples.
internal sealed class DependencySentenceExtractor : ISentenceTripleExtractor
{
    private readonly ISemanticMapper _mapper;

    /// <summary>
    /// A null mapper falls back to LegacyClauseMapper.
    /// </summary>
    public DependencySentenceExtractor(ISemanticMapper? mapper = null) =>
        _mapper = mapper ?? new LegacyClauseMapper();

    public IReadOnlyList<ArticleIngester.SentenceTriples> Extract(ExtractionRequest r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var lang = r.Lang;
        // The subject is lowercased, and DeferCoref is set because coreference runs once over the
        // whole document in pass 3.
        var ctx = new SemanticContext(r.Subject.ToLowerInvariant(), lang, r.Oracle, r.Vocab) { DeferCoref = true };

        // Pass 1 (per sentence): quality gate, quote scan, tokenize + register
        // title-case runs, then parse.
        var parsed = new List<(string Raw, DependencyParse Parse, IReadOnlySet<string> FigQuotes)>();
        foreach (var raw in lang.SplitSentences(r.Text))
        {
            // Rejected sentences are recorded only when a Drops sink is supplied, and they never
            // receive a sentence index.
            if (!r.SkipQualityGate && Quality.AssessSentence(raw, lang, r.Vocab) is not SentenceVerdict.Keep)
            {
                r.Drops?.Record("sentence-quality", raw.Trim());
                continue;
            }
            RegisterQuotedTitles(r, lang, raw);

            var figSpans = lang.FigurativeQuotedSpans(raw);
            // Sets use ordinal comparison; sentences without figurative quotes share the empty
            // immutable set instead of allocating one.
            IReadOnlySet<string> figQuotes =
                figSpans.Count == 0
                    ? ImmutableHashSet<string>.Empty
                    : new HashSet<string>(figSpans, StringComparer.Ordinal);

            var words = lang.SplitWords(raw);
            // A sentence that yields no words is skipped without a drop record.
            if (words.Count == 0) continue;
            RegisterTitleCaseRuns(r, words);

            var parse = DependencyPipeline.Parse(words);
            r.ParseCollector?.Add(parse);
            parsed.Add((raw.Trim(), parse, figQuotes));
        }

        // Locative nouns are gathered from every parse before any mapping, so each sentence's
        // mapping sees nouns from the entire document.
        ctx.LocativeNouns = DependencyClauseExtractor.CollectLocativeNouns(parsed.Select(p => p.Parse), lang);

        // Pass 2: map each parse, flagging universal and modified subjects.
        var mapped = new List<(string Raw, DependencyParse Parse, IReadOnlyList<DepTriple> Triples)>();
        foreach (var (raw, parse, figQuotes) in parsed)
        {
            // Reset for each sentence because the context object is shared across the loop.
            ctx.FigurativeQuotes = figQuotes;
            var triples = _mapper.Map(parse, ctx);

            var universal = DependencyClauseExtractor.UniversalSubjectSurfaces(parse, lang);
            // Only triples whose Subject string is in the set are flagged; the record is copied
            // with `with`, and the list is rebuilt only when the set is non-empty.
            if (universal.Count > 0)
                triples = triples
                    .Select(d => universal.Contains(d.Subject) ? d with { SubjectUniversal = true } : d)
                    .ToList();

            var modified = DependencyClauseExtractor.ModifiedSubjectSurfaces(parse, lang);
            if (modified.Count > 0)
                triples = triples
                    .Select(d => modified.Contains(d.Subject) ? d with { SubjectModified = true } : d)
                    .ToList();

            mapped.Add((raw, parse, triples));
        }

        // Pass 3: document-level coreference, then recase and convert.
        var resolved = DocumentCoref.Resolve(
            mapped.Select(m => (m.Parse, m.Triples)).ToList(),
            lang, r.Vocab, r.Compounds, r.Subject);
        var properCase = CollectProperCasing(parsed);

        var result = new List<ArticleIngester.SentenceTriples>(mapped.Count);
        for (int i = 0; i < mapped.Count; i++)
        {
            // Results are taken by position, so Resolve must return exactly one list per input
            // sentence, in input order.
            var sentenceTriples = resolved[i];
            var triples = new List<Triple>(sentenceTriples.Count);
            foreach (var t in sentenceTriples)
            {
                // Both entities get null extras and zero; a non-empty EventCue replaces the
                // modifier list entirely, otherwise the modifiers are copied or an empty array is
                // used.
                triples.Add(new Triple
                {
                    Subject = new TripleEntity(Recase(t.Subject, properCase), null, null, 0),
                    Relation = t.Relation,
                    Verb = t.Verb,
                    Object = t.Object is null ? null : new TripleEntity(Recase(t.Object, properCase), null, null, 0),
                    SubjectUniversal = t.SubjectUniversal,
                    SubjectModified = t.SubjectModified,
                    Hedged = t.Hedged,
                    Modifiers = t.EventCue is { Length: > 0 }
                        ? new[] { t.EventCue }
                        : t.Modifiers is { Count: > 0 } mods ? mods.ToArray() : Array.Empty<string>(),
                    ObjectIndefinite = t.ObjectIndefinite,
                    ObjectDefinite = t.ObjectDefinite,
                    SentenceIndex = i,
                    Tense = t.Tense,
                    SubordIntroducer = t.SubordIntroducer,
                    Coordination = t.Coordination,
                    CueVoice = t.CueVoice,
                });
            }
            // The stored text is the trimmed sentence, and i is the sentence's index among
            // accepted sentences.
            result.Add(new ArticleIngester.SentenceTriples(i, mapped[i].Raw, triples));
        }
        return result;
    }

    // Quoted titles ("The Old Man and the Sea") become compounds so the
    // parser sees them as one unit.
    private static void RegisterQuotedTitles(ExtractionRequest r, ILanguage lang, string sentence)
    {
        foreach (var span in lang.QuotedTitleSpans(sentence))
        {
            // Empty spans and keys already in the table are skipped, so the first casing
            // registered for a title is kept.
            if (span.Length == 0) continue;
            var key = span.ToLowerInvariant();
            if (r.Compounds.TryLookup(key).HasValue) continue;
            var id = r.Vocab.InternWithDisplay(key, span);
            r.Compounds.Add(new CompoundEntry(span, CompoundSource.CorpusMined, id));
        }
    }

    // Runs of two or more capitalised words, optionally bridged by up to two
    // function words ("Bank of England"), become compounds.
    private static void RegisterTitleCaseRuns(ExtractionRequest r, IReadOnlyList<string> words)
    {
        static bool IsCapitalizedFunctionWord(string w) =>
            w.Length > 0 && char.IsUpper(w[0]) &&
            (w.ToLowerInvariant() is "on" or "the" or "of" or "a" or "an");

        // Only letters and hyphens are allowed, so tokens with digits or periods never count as
        // proper; capitalised function words are rejected too.
        static bool IsProper(string w)
        {
            if (w.Length == 0 || !char.IsUpper(w[0])) return false;
            foreach (var ch in w)
                if (!char.IsLetter(ch) && ch != '-') return false;
            return w.ToLowerInvariant() is not ("on" or "of" or "an" or "in" or "the" or "and" or "for" or "a");
        }

        // Lowercase bridges are limited to "of" and "the"; a lowercase "a" or "on" ends a run.
        static bool IsBridge(string w) =>
            w is "of" or "the" || IsCapitalizedFunctionWord(w);

        int start = 0;
        while (start < words.Count)
        {
            // A run may open with a capitalised function word such as a sentence-initial "The"; it
            // then starts with no proper word, so last is -1 and properCount is 0.
            var leadingFunctionWord = !IsProper(words[start]) && IsCapitalizedFunctionWord(words[start]);
            if (!IsProper(words[start]) && !leadingFunctionWord)
            {
                start++;
                continue;
            }

            int last = leadingFunctionWord ? -1 : start;
            int properCount = leadingFunctionWord ? 0 : 1;
            int next = start + 1;
            while (next < words.Count)
            {
                if (IsProper(words[next]))
                {
                    last = next;
                    properCount++;
                    next++;
                    continue;
                }

                int probe = next;
                int bridges = 0;
                // Up to two bridge words are accepted only if a proper word follows them;
                // otherwise the run ends before them. For "The Bank of England", "The" leads,
                // "Bank" makes last 1, "of" bridges to "England", giving last 3, a count of 2, and
                // the compound "The Bank of England".
                while (probe < words.Count && bridges < 2 && IsBridge(words[probe]))
                {
                    probe++;
                    bridges++;
                }
                if (bridges == 0 || probe >= words.Count || !IsProper(words[probe])) break;
                next = probe;
            }

            // Requiring two proper words means a lone "Paris" is not registered; last >= start
            // excludes a leading function word that no proper word followed.
            if (properCount >= 2 && last >= start)
            {
                var display = string.Join(' ', words.Skip(start).Take(last - start + 1));
                var key = display.ToLowerInvariant();
                if (!r.Compounds.TryLookup(key).HasValue)
                {
                    var id = r.Vocab.InternWithDisplay(key, display);
                    r.Compounds.Add(new CompoundEntry(display, CompoundSource.CorpusMined, id));
                }
            }

            // Scanning resumes after the run's last proper word, or one word on when the run had
            // none.
            start = last >= 0 ? last + 1 : start + 1;
        }
    }

    // Lowercase surface → its capitalised form, for words seen capitalised
    // (as PROPN or mid-sentence) and never seen lowercase mid-sentence.
    private static Dictionary<string, string> CollectProperCasing(
        IReadOnlyList<(string Raw, DependencyParse Parse, IReadOnlySet<string> FigQuotes)> parsed)
    {
        // TryAdd keeps the first capitalised form seen; a capital at sentence start counts only
        // when the token is tagged PROPN, and tokens not starting with a letter fall into neither
        // branch.
        var properCase = new Dictionary<string, string>(StringComparer.Ordinal);
        var seenLower = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, parse, _) in parsed)
        {
            for (int i = 0; i < parse.Tokens.Count; i++)
            {
                var token = parse.Tokens[i];
                if (token.Length == 0) continue;
                var lower = token.ToLowerInvariant();
                if (char.IsUpper(token[0]))
                {
                    if (parse.Upos[i] == "PROPN" || i > 0)
                        properCase.TryAdd(lower, token);
                }
                else if (i > 0 && char.IsLower(token[0]))
                {
                    seenLower.Add(lower);
                }
            }
        }
        // Removal happens after every sentence is scanned, so a single mid-sentence lowercase use
        // anywhere cancels the word regardless of order. For example, "apple" seen mid-sentence
        // removes an earlier "Apple".
        foreach (var word in seenLower)
            properCase.Remove(word);
        return properCase;
    }

    private static string Recase(string surface, Dictionary<string, string> properCase)
    {
        // Splits on single spaces and replaces each word found in the map, so "bank of england"
        // becomes "Bank of England" when both names were recorded; the original string is returned
        // when nothing changes.
        if (properCase.Count == 0 || surface.Length == 0) return surface;
        var parts = surface.Split(' ');
        var changed = false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (properCase.TryGetValue(parts[i], out var cased))
            {
                parts[i] = cased;
                changed = true;
            }
        }
        return changed ? string.Join(' ', parts) : surface;
    }
}
