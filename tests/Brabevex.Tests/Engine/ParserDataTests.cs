using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Chat;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Tests.Engine;

// Jobs that run through the bundled parser models and concept entries.
public class ParserDataTests
{
    /// <summary>
    /// Always returns null, so no article ever supplies raw sentences to the composer in these
    /// tests.
    /// </summary>
    private sealed class NoRawSentences : CausalPassageComposer.IArticleRawSentences
    {
        public IReadOnlyList<string>? GetRawSentences(Article a) => null;
    }

    /// <summary>
    /// Builds a full reasoning context over the brain folder at dir. The caller owns the returned
    /// store and must dispose it; opening the same folder again must give back what was stored.
    /// </summary>
    internal static (ReasonPipeline.Context Ctx, EncryptedTier2Store Tier2) Open(string dir)
    {
        var tier2 = LocalTier2.Open(dir);
        var lang = new English();
        var oracle = new NgramOracle();
        var runner = new DefaultComposeRunner(new ComposeSubstrate.Context(
            tier2.Grammar, tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles, oracle, lang));
        return (new ReasonPipeline.Context(tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles,
            tier2.Grammar, oracle, lang, runner, new NoRawSentences()), tier2);
    }

    [Fact]
    public void IngestText_ParsesNotesIntoGrammarRecords()
    {
        using var tier2 = LocalTier2.Open(Directory.CreateTempSubdirectory("brain").FullName);
        // Taken before ingesting so the assertion only needs the count to grow, whatever a fresh
        // brain starts with.
        int before = tier2.Grammar.Count;

        var article = new TextIngester(new English()).IngestText(tier2, "notes://cats",
            "Cats are mammals. Cats eat fish.", new SourceTag(SourceClass.HumanAuthored, "notes://cats"));

        Assert.NotNull(article);
        Assert.True(tier2.Grammar.Count > before);
    }

    [Fact]
    public void ReasonAbout_AnswersArithmetic()
    {
        var (ctx, tier2) = Open(Directory.CreateTempSubdirectory("brain").FullName);
        using (tier2)
            Assert.Contains("5", ReasonPipeline.ReasonAbout(ctx, new Session(), "what is 2 + 3", new ComposerKnobs(), new Tracer()));
    }

    [Fact]
    public void ChatTurn_LearnsAStatement_AndTheBrainKeepsItOnReopen()
    {
        var dir = Directory.CreateTempSubdirectory("brain").FullName;
        var (ctx, tier2) = Open(dir);
        var session = new Session();
        ChatLayer.ProcessTurn(ctx, session, "Cats are mammals.", new ComposerKnobs(), new Tracer());
        Assert.Equal("Cats are mammals.", ChatLayer.ProcessTurn(ctx, session, "What are cats?", new ComposerKnobs(), new Tracer()));
        // The store is disposed before the same folder is opened again. The fresh context and
        // session below must still answer from the statement learned in this one.
        tier2.Dispose();

        var (reopened, tier2b) = Open(dir);
        using (tier2b)
            Assert.Equal("Cats are mammals.", ChatLayer.ProcessTurn(reopened, new Session(), "What are cats?", new ComposerKnobs(), new Tracer()));
    }
}
