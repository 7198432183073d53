using Brabevex.Engine.External.Research;
using Brabevex.Engine.Ingest;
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

        // "/insights" answers with the language's own message and turns insights on for the
        // session.
        Assert.Equal(language.InsightsReenabledMessage, await respond(session, "/insights", default));
        Assert.True(session.ShowInsights);

        var hello = await respond(session, "hello", default);
        Assert.False(string.IsNullOrWhiteSpace(hello));
        // The reply must also be recorded as the session's last turn.
        Assert.Equal(hello, session.Turns[^1].Response);
    }

    [Fact]
    public async Task BuildRespond_WithQaFrames_LoadsTheDefaultPack_AndSelectsItsInducedFrame()
    {
        var respond = Chat.BuildRespond(LocalTier2.Open(Directory.CreateTempSubdirectory("brain").FullName),
            new English(), enableQaFrames: true);
        var session = new Session();

        Assert.False(string.IsNullOrWhiteSpace(await respond(session, "What is a wolf?", default)));
        // The selection must match a frame and must not be marked as coming from a seed.
        Assert.True(session.LastQaFrameSelection is { HasMatch: true, FromSeed: false });
    }

    [Fact]
    public async Task BuildRespond_AnswersWithVerbsAgreeingWithTheSubject()
    {
        var tier2 = LocalTier2.Open(Directory.CreateTempSubdirectory("brain").FullName);
        new TextIngester(new English()).IngestText(tier2, "notes://animals", "Wombats are animals. Wombats dig burrows. A badger digs setts.",
            new SourceTag(SourceClass.HumanAuthored, "notes://animals"));
        var respond = Chat.BuildRespond(tier2, new English());
        var session = new Session();

        await respond(session, "Otters are mammals.", default);
        // A statement learned earlier in the session is what "/whatdoyouknow" reports back.
        Assert.Equal("Otters are mammals.", await respond(session, "/whatdoyouknow otters", default));
        // The plural subject keeps "are" and "dig", and the second fact is joined with ", who".
        Assert.Equal("Wombats are animals, who dig burrows.", await respond(session, "What are wombats?", default));
        // The singular subject keeps "digs", and the answer starts without the article.
        Assert.Equal("Badger digs setts.", await respond(session, "What is a badger?", default));
    }
}
