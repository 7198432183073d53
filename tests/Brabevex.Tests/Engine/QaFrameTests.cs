using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason.QaFrames;

namespace Brabevex.Tests.Engine;

public class QaFrameTests
{
    [Fact]
    public void AnswersInduceAFrame_TheGraphSelectsIt_AndEdgeStatsRoundTrip()
    {
        var lang = new English();
        var answers = new[]
        {
            "A cat is a small mammal. It is kept as a pet. However, some cats are wild.",
            "A dog is a domestic mammal. It descends from wolves. However, some dogs are feral.",
            "A fox is a wild canid. It hunts at night. However, some foxes live in cities.",
            "Paris is the capital of France.",
        };
        var induced = AFrameInducer.Induce(answers.Select(a => AnswerStructureAbstractor.Abstract(lang, a)).ToList());

        var frame = Assert.Single(induced.PromotedTypes);
        Assert.Equal(new[] { AnswerSlotKind.LeadAnswer, AnswerSlotKind.Support, AnswerSlotKind.Caveats }, frame.Skeleton);

        var graph = new AnsweredByGraph();
        for (var i = 0; i < answers.Length; i++)
            graph.Observe("define", induced.Assignments[i]!, QaSpecimenSourceClass.Human);
        Assert.Equal(frame.Id, graph.SelectBest("define"));

        graph.Demote("define", frame.Id, 3);
        Assert.Equal("LeadAnswer", graph.SelectBest("define"));

        var copy = new AnsweredByGraph();
        copy.ImportStats(AnsweredByEdgeStatsCodec.Deserialize(AnsweredByEdgeStatsCodec.Serialize(graph.ExportStats())), replace: true);
        Assert.Equal(graph.ExportStats(), copy.ExportStats());
    }

    [Fact]
    public void SubstrateObservesPairs_SelectBestReturnsTheInducedFrame()
    {
        var qa = new QaFrameSubstrate(new English());
        qa.IngestPair("What is a cat?", "A cat is a small mammal. It is kept as a pet. However, some cats are wild.", "t");
        qa.IngestPair("What is a dog?", "A dog is a domestic mammal. It descends from wolves. However, some dogs are feral.", "t");
        qa.IngestPair("What is a fox?", "A fox is a wild canid. It hunts at night. However, some foxes live in cities.", "t");

        var frame = Assert.Single(qa.LastInduction.PromotedTypes);
        var selection = qa.SelectForPrompt("What is a wolf?");
        Assert.Equal("describe(wolf)", selection.PlanDescribe);
        Assert.Equal(frame.Id, qa.Graph.SelectBest(selection.QType));
        Assert.Equal(frame.Id, selection.AFrameId);

        // Two of the frame's three content slots left empty demote the pair instead of crediting a win.
        var partial = qa.ApplyAfterAssemble(selection, new[] { "A wolf is a wild canid." }, new English());
        Assert.Equal(2, partial.Honesty.OmittedContentSlots.Count);
        Assert.True(partial.Demoted);
        Assert.False(partial.Won);
    }
}
