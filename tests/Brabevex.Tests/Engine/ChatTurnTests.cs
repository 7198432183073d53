using Brabevex.Engine.Decode;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Tracing;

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
}
