using Brabevex.Engine.External.Research;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Substrate;

namespace Brabevex.Tests.External;

public class ChatRespondTests
{
    [Fact]
    public async Task BuildRespond_OverAFreshBrain_AnswersInsightsAndHello()
    {
        Brabevex.Engine.Language.ILanguage language = new English();
        var respond = Chat.BuildRespond(LocalTier2.Open(Directory.CreateTempSubdirectory("brain").FullName), language);
        var session = new Session();

        Assert.Equal(language.InsightsReenabledMessage, await respond(session, "/insights", default));
        Assert.True(session.ShowInsights);

        var hello = await respond(session, "hello", default);
        Assert.False(string.IsNullOrWhiteSpace(hello));
        Assert.Equal(hello, session.Turns[^1].Response);
    }
}
