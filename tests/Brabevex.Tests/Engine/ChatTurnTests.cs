using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Tests.Engine;

public class ChatTurnTests
{
    private sealed class NoRawSentences : CausalPassageComposer.IArticleRawSentences
    {
        public IReadOnlyList<string>? GetRawSentences(Article a) => null;
    }

    private static ReasonPipeline.Context Open(string dir)
    {
        var tier2 = LocalTier2.Open(dir);
        var lang = new English();
        var oracle = new NgramOracle();
        var runner = new DefaultComposeRunner(new ComposeSubstrate.Context(
            tier2.Grammar, tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles, oracle, lang));
        return new ReasonPipeline.Context(tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles,
            tier2.Grammar, oracle, lang, runner, new NoRawSentences());
    }

    [Fact]
    public void ReasonAbout_RoutesCommands_AndSettlesAPendingConfirm()
    {
        var ctx = Open(Directory.CreateTempSubdirectory("brain").FullName);
        var session = new Session { IsAdmin = true };
        string Turn(string prompt) => ReasonPipeline.ReasonAbout(ctx, session, prompt, new ComposerKnobs(), new Tracer());

        Assert.Equal(ctx.Language.CommandWhatDoYouKnowEmpty, Turn("/whatdoyouknow"));

        Assert.Contains("cats", Turn("/forget cats"));
        Assert.NotNull(session.PendingCommandConfirm);
        Assert.Equal(ctx.Language.CommandConfirmCancelled, Turn("no"));
        Assert.Null(session.PendingCommandConfirm);

        Assert.Equal(new[] { "/whatdoyouknow", "/forget cats", "no" }, session.Turns.Select(t => t.Prompt));
    }
}
