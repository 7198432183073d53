using Brabevex.Engine.Decode;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Chat;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Tools;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tracing;
using Record = Brabevex.Engine.Substrate.GrammarTriples.Record;

namespace Brabevex.Tests.Engine;

public class ChatTurnTests
{
    [Fact]
    public void ReasonAbout_RoutesCommands_AndSettlesAPendingConfirm()
    {
        var ctx = ParserDataTests.Open(Directory.CreateTempSubdirectory("brain").FullName).Ctx;
        var session = new Session { IsAdmin = true };
        string Turn(string prompt) => ReasonPipeline.ReasonAbout(ctx, session, prompt, new ComposerKnobs(), new Tracer());

        Assert.Equal(ctx.Language.CommandWhatDoYouKnowEmpty, Turn("/whatdoyouknow"));

        Assert.Contains("cats", Turn("/forget cats"));
        Assert.NotNull(session.PendingCommandConfirm);
        Assert.Equal(ctx.Language.CommandConfirmCancelled, Turn("no"));
        Assert.Null(session.PendingCommandConfirm);

        Assert.Equal(new[] { "/whatdoyouknow", "/forget cats", "no" }, session.Turns.Select(t => t.Prompt));
    }

    [Fact]
    public void Forget_KeepsAnArticleThatStillBacksOtherFacts()
    {
        var (ctx, tier2) = ParserDataTests.Open(Directory.CreateTempSubdirectory("brain").FullName);
        using (tier2)
        {
            var article = new TextIngester(new English()).IngestText(tier2, "notes://pets",
                "Cats are mammals. Dogs are loyal.", new SourceTag(SourceClass.HumanAuthored, "notes://pets"));
            Assert.NotNull(article);
            var session = new Session { IsAdmin = true };
            ReasonPipeline.ReasonAbout(ctx, session, "/forget cats", new ComposerKnobs(), new Tracer());
            ReasonPipeline.ReasonAbout(ctx, session, "yes", new ComposerKnobs(), new Tracer());

            Assert.DoesNotContain(tier2.Grammar.Records, r => r.Subj.Key() == "cats");
            Assert.Contains(tier2.Grammar.Records, r => r.ArticleId == article.Id);
            Assert.NotNull(tier2.Articles.Get(article.Id));
        }
    }

    private sealed class RecordingRunner : IToolRunner
    {
        public List<string> Ran { get; } = new();

        public ToolResult Invoke(ToolEntry entry, ToolInvokeContext context)
        {
            Ran.Add(entry.ToolId);
            return new ToolResult(0, "", "");
        }
    }

    [Fact]
    public void AConfirmedMultiStepPlanRunsEveryStep()
    {
        var tools = new ToolRegistry();
        foreach (var id in new[] { "wipe cache", "rebuild index" })
            tools.Register(new ToolEntry { ToolId = id, DisplayName = id, HandlerKind = ToolHandlerKind.InProcess,
                Contract = new ToolContract { ArgsSchema = "", ReadOnly = false } });
        var runner = new RecordingRunner();
        var ctx = ParserDataTests.Open(Directory.CreateTempSubdirectory("brain").FullName).Ctx with
        {
            Tools = tools, ToolRunner = runner, Bridge = new Brabevex.Engine.Substrate.Bridge.Store(),
            Audience = ReasonAudience.Internal,
        };
        var session = new Session();
        string Turn(string prompt) => ReasonPipeline.ReasonAbout(ctx, session, prompt, new ComposerKnobs(), new Tracer());

        Turn("run tool wipe cache then run tool rebuild index");
        Assert.Empty(runner.Ran);
        Turn("yes");
        Assert.Equal(new[] { "wipe cache", "rebuild index" }, runner.Ran);
    }

    [Fact]
    public void QueryAction_LeavesOutAGeneralFactThatTheUsersCorrectionSupersedes()
    {
        var grammar = new Store();
        Record Ate(string food, SourceKind kind, ulong at) => new(new EntityRef(null, "tom"), TripleRelation.Did, "ate",
            new EntityRef(null, food), "", 1, 0, new Source(kind, "notes://tom", at));
        grammar.LoadRecord(Ate("fish", SourceKind.Wikipedia, 100));
        grammar.LoadRecord(Ate("bread", SourceKind.UserSupplied, 200));

        var hits = GrammarReasoner.QueryAction(grammar, new Brabevex.Engine.Vocab.Vocab(), new English(), "tom", "ate", null);
        Assert.Equal(new[] { "bread" }, hits.Select(r => r.Obj.Surface));
    }

    [Fact]
    public void IdentityAnswersWhoMadeTheBot_NotWhoWroteABook()
    {
        Assert.Equal("maker", IdentityResponder.MatchedForm("Who made this?"));
        Assert.Equal("maker", IdentityResponder.MatchedForm("Who made this chatbot?"));
        Assert.Null(IdentityResponder.MatchedForm("Who wrote this book?"));
    }

    [Fact]
    public void English_ParsesAnAnalogyAskingItsFourthTerm_AndACommaOnlyReply()
    {
        var lang = new English();
        Assert.Equal(("paris", "france", "rome"), lang.ParseProportionalAnalogy("Paris is to France as Rome is to?"));
        Assert.Null(lang.ClassifyAffirmation(", ,"));
    }

    [Fact]
    public void PlanStepRefsAndLikelihoodQuestionsKeepTheUsersWords()
    {
        var scratch = new WorkingMemoryScratch();
        scratch.Bind("step1", "$0.50", ScratchBindingKind.Fact);
        Assert.Equal("Double $0.50 please", PlanExecutor.ExpandScratchRefs("Double {step1} please", scratch, out _));

        var lang = new English();
        Assert.Equal("crows", FuzzyStage.SubjectSurfaceFromPrompt(lang, "is it likely crows are birds"));
    }
}
