/*
 * Holds the per-document settings a semantic mapper needs, and supplies a mapper that turns one
 * dependency parse into triples. SemanticContext requires a language, oracle and vocabulary,
 * treats a null topic as empty, and exposes mutable state that callers set between parses.
 * LegacyClauseMapper extracts clause triples from the parse and hands them, along with the parse
 * and context, to SemanticCoref.ResolveAndAdvance.
 */
using System.Collections.Immutable;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar.DependencyParser;

public sealed class SemanticContext
{
    public SemanticContext(string topic, ILanguage lang, NgramOracle oracle, Vocab.Vocab vocab)
    {
        Topic = topic ?? string.Empty;
        Lang = lang ?? throw new ArgumentNullException(nameof(lang));
        Oracle = oracle ?? throw new ArgumentNullException(nameof(oracle));
        Vocab = vocab ?? throw new ArgumentNullException(nameof(vocab));
    }

    public string Topic { get; }
    public ILanguage Lang { get; }
    public NgramOracle Oracle { get; }
    public Vocab.Vocab Vocab { get; }

    // Who a bare third-person pronoun means.
    public string RecentEntity { get; set; }

    public bool DeferCoref { get; set; }

    public IReadOnlyList<string> RecentEntities { get; set; } = Array.Empty<string>();

    public IReadOnlySet<string> LocativeNouns { get; set; } = ImmutableHashSet<string>.Empty;

    public IReadOnlySet<string> FigurativeQuotes { get; set; } = ImmutableHashSet<string>.Empty;
}

public sealed class LegacyClauseMapper : ISemanticMapper
{
    public IReadOnlyList<DepTriple> Map(DependencyParse parse, SemanticContext ctx)
    {
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(ctx);
        // A word counts as known if the bundled lexicon has a record for it or the vocabulary
        // gives it an id. An empty figurative-quote set is passed on as null.
        return SemanticCoref.ResolveAndAdvance(
                   DependencyClauseExtractor.Extract(parse, ctx.Lang, ctx.LocativeNouns,
                       w => Lexicon.Lexicon.Bundled.Records.ContainsKey(w) || ctx.Vocab.TryGetId(w, out _),
                       ctx.FigurativeQuotes.Count > 0 ? ctx.FigurativeQuotes : null),
                   parse, ctx);
    }
}
