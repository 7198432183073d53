using Brabevex.Engine.Ingest;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// The live-prompt front parse: letter-shape spelling repair plus the canonical
/// dependency parse the intent lifter consumes.
/// </summary>
/// <remarks>
/// Every repair decision is routed through <see cref="SubstrateSpelling"/>; this file supplies
/// the mechanical token peel/rejoin, a capitalization guard, and the substrate-canonical parse
/// (<see cref="Ingest.SentenceExtraction.Extract"/>).
/// </remarks>
public static class PromptRead
{
    /// <summary>The lexical bundle <see cref="Read"/> and <see cref="RepairSpelling"/> need — explicit inputs so both observe nothing implicitly.</summary>
    /// <param name="Language">Language runtime that owns tokenization and sentence-terminator trimming.</param>
    /// <param name="Vocab">The lexicon the spelling repair consults; <see langword="null"/> (like <paramref name="NgramOracle"/>) bypasses repair, and also yields no triples.</param>
    /// <param name="Compounds">The compound store the canonical parse consumes; defaults to an empty store when <see langword="null"/>.</param>
    /// <param name="Entities">The entity store used by the canonical parse; <see langword="null"/> defaults to an empty store.</param>
    /// <param name="NgramOracle">The ngram oracle the spelling repair consults; <see langword="null"/> bypasses repair.</param>
    public sealed record Context(
        ILanguage Language,
        Vocab.Vocab? Vocab = null,
        CompoundStore? Compounds = null,
        EntityStore? Entities = null,
        INgramOracle? NgramOracle = null);

    /// <summary>
    /// The post-Read lexical evidence: the original text, the repaired text and per-token
    /// repair list the spelling step produces, plus the word list, dependency tree and triples.
    /// </summary>
    public sealed record Result(
        string OriginalText,
        string WorkingText,
        IReadOnlyList<SpellingRepair> Repairs,
        IReadOnlyList<string> Words,
        DependencyTree Tree,
        IReadOnlyList<Triple> Triples);

    /// <summary>
    /// Repairs <paramref name="text"/>'s letter shape (when a vocab/oracle is wired) and
    /// returns the substrate-canonical dependency parse bundle.
    /// </summary>
    public static Result Read(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        string original = text;
        (string WorkingText, IReadOnlyList<SpellingRepair> Repairs) = RepairSpelling(ctx, text);

        // Sentence-end punctuation is stripped before the word split.
        string prepared = ctx.Language.TrimSentenceTerminators(WorkingText.Trim());
        // An input made only of whitespace or terminators trims to empty and skips the word split
        // entirely.
        IReadOnlyList<string> words = prepared.Length == 0 ? Array.Empty<string>() : ctx.Language.SplitWords(prepared);

        // An empty token run is parsed as an empty sequence.
        DependencyTree tree = words.Count == 0
            ? new DependencyTree(DependencyPipeline.Parse(Array.Empty<string>()))
            : new DependencyTree(DependencyPipeline.Parse(words));

        // Triples come from the repaired text, not the prepared word list, so extraction sees
        // terminators and its own sentence splitting.
        IReadOnlyList<Triple> triples = ExtractTriples(ctx, WorkingText);

        return new Result(OriginalText: original, WorkingText: WorkingText, Repairs: Repairs,
            Words: words, Tree: tree, Triples: triples);
    }

    /// <summary>
    /// The canonical parse through <see cref="Ingest.SentenceExtraction.Extract"/>: returns the
    /// concatenation of each extracted sentence's triples in document order; empty when no
    /// lexicon is wired (<see cref="Context.Vocab"/> <see langword="null"/>).
    /// </summary>
    public static IReadOnlyList<Triple> ExtractTriples(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        if (ctx.Vocab is null)
        {
            return Array.Empty<Triple>();
        }

        // The compound store and entity store default to empty when not wired.
        CompoundStore compounds = ctx.Compounds ?? new CompoundStore();
        EntityStore entities = ctx.Entities ?? new EntityStore();
        // A fresh NgramOracle is built here rather than reusing ctx.NgramOracle, so extraction
        // runs even when repair was bypassed for lack of an oracle.
        IReadOnlyList<ArticleIngester.SentenceTriples> triplesPerSentence = SentenceExtraction.Extract(
            new ExtractionRequest(text, ctx.Vocab, compounds, entities, new NgramOracle(), ctx.Language, string.Empty),
            ExtractionBackend.Dependency);
        if (triplesPerSentence.Count == 0)
        {
            return Array.Empty<Triple>();
        }

        // Document order across the extracted sentences.
        List<Triple> triples = new();
        foreach (ArticleIngester.SentenceTriples sentence in triplesPerSentence)
        {
            triples.AddRange(sentence.Triples);
        }

        return triples;
    }

    /// <summary>
    /// The spelling-repair step: splits on whitespace, peels edge punctuation, skips
    /// capitalized tokens, and replaces each token <see cref="SubstrateSpelling.Autocorrect"/>
    /// corrects to a different surface form. Returns the input unchanged when no vocab or
    /// oracle is wired, or when nothing was repaired.
    /// </summary>
    public static (string WorkingText, IReadOnlyList<SpellingRepair> Repairs) RepairSpelling(Context ctx, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        if (ctx.Vocab is null || ctx.NgramOracle is null)
        {
            return (text, Array.Empty<SpellingRepair>());
        }

        Vocab.Vocab vocab = ctx.Vocab;
        SubstrateSpelling.Context spellingContext = new(vocab, ctx.NgramOracle);
        List<SpellingRepair> repairs = new();
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops runs, so the
        // rejoin below collapses all spacing to single spaces.
        string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        bool changed = false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (!TryPeelToken(parts[i], out string lead, out string core, out string trail))
            {
                continue;
            }

            if (core.Length == 0)
            {
                continue;
            }

            // Capitalized tokens are left alone, so names and sentence-initial words are never
            // autocorrected; for example "Pariss" stays as typed.
            if (core.Length > 0 && char.IsUpper(core[0]))
            {
                continue;
            }

            uint? corrected = SubstrateSpelling.Autocorrect(spellingContext, core);
            if (corrected is null)
            {
                continue;
            }

            string word = vocab.Surface(corrected.Value);
            // Corrections differing only in case are ignored, so "the" mapped to "The" records no
            // repair and leaves the token untouched.
            if (string.Equals(word, core, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            repairs.Add(new SpellingRepair(core, word));
            // Peeled punctuation is reattached, so "teh," becomes "the," with the comma kept.
            parts[i] = lead + word + trail;
            changed = true;
        }

        // Returning the untouched input keeps the original spacing whenever no token changed.
        if (!changed)
        {
            return (text, Array.Empty<SpellingRepair>());
        }

        return (string.Join(' ', parts), repairs);
    }

    /// <summary>
    /// Peels leading/trailing punctuation off one whitespace-delimited token; returns
    /// <see langword="true"/> when the remaining core holds at least one letter.
    /// </summary>
    private static bool TryPeelToken(string part, out string lead, out string core, out string trail)
    {
        lead = "";
        trail = "";
        core = part;
        if (part.Length == 0)
        {
            return false;
        }

        int start = 0;
        while (start < part.Length && IsEdgePunct(part[start]))
        {
            start++;
        }

        int end = part.Length;
        while (end > start && IsEdgePunct(part[end - 1]))
        {
            end--;
        }

        // No punctuation was peeled, so lead and trail stay empty and the whole token is the core.
        if (start == 0 && end == part.Length)
        {
            core = part;
            // Tokens with no letters, such as "42" or "--", are not offered to autocorrect.
            return core.Length > 0 && core.Any(char.IsLetter);
        }

        lead = part[..start];
        trail = part[end..];
        core = part[start..end];
        // A token made entirely of punctuation leaves start past end's scan, giving an empty core
        // and false.
        return core.Length > 0 && core.Any(char.IsLetter);
    }

    /// <summary>
    /// The quote characters are listed explicitly beside char.IsPunctuation so straight and curly
    /// quotes are always peeled.
    /// </summary>
    private static bool IsEdgePunct(char c) =>
        char.IsPunctuation(c) || c is '"' or '\'' or '‘' or '’' or '“' or '”';
}
