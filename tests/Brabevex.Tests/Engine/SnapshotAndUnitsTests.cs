using Brabevex.Engine.Compose.Forms;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Persist;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Builtins;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using EngineVocab = Brabevex.Engine.Vocab.Vocab;
using English = Brabevex.Engine.Language.English.English;

namespace Brabevex.Tests.Engine;

public class SnapshotAndUnitsTests
{
    [Fact]
    public void BinarySnapshotRoundTripKeepsVocabIdsDisplayAndCompounds()
    {
        var vocab = new EngineVocab();
        uint paris = vocab.InternWithDisplay("paris", "Paris");
        Assert.Equal(paris, vocab.InternWithDisplay("paris", "paris"));
        uint city = vocab.Intern("city");
        vocab.SetClass(city, OpClass.CommonNoun);
        uint newYork = vocab.InternWithDisplay("new york", "New York");
        var compounds = new CompoundStore();
        compounds.Add(new CompoundEntry("New York", CompoundSource.CorpusMined, newYork));

        using var stream = new MemoryStream();
        BinarySnapshot.Write(stream, vocab, new EntityStore(), new ArticleStore(), compounds);
        stream.Position = 0;
        var read = BinarySnapshot.Read(stream);

        Assert.True(read.Vocab.TryGetId("paris", out uint paris2));
        Assert.Equal(paris, paris2);
        Assert.Equal("Paris", read.Vocab.Display(paris2));
        Assert.True(read.Vocab.TryGetId("city", out uint city2));
        Assert.Equal((city, OpClass.CommonNoun), (city2, read.Vocab.Class(city2)));
        var span = Assert.Single(read.Compounds.FindIn(new[] { "in", "new", "york" }));
        Assert.Equal((1, 2, newYork), span);
    }

    [Fact]
    public void EncryptedStoreKeepsAnOldIngestEpochUntilMarkedCurrent()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tier2").FullName, "brain.bin");
        var key = new byte[32];
        using (var stream = new MemoryStream())
        {
            BinarySnapshot.Write(stream, new EngineVocab(), new EntityStore(), new ArticleStore(), ingestEpoch: 1);
            File.WriteAllBytes(path, AesGcmCrypto.Encrypt(stream.ToArray(), key));
        }

        using (var store = new EncryptedTier2Store(path, key))
            store.AddArticle(new Article { Id = 1, Source = "https://example.org/1", Subject = TokenId.From(0) });
        var reopened = new EncryptedTier2Store(path, key);
        Assert.Equal(1, reopened.LoadedIngestEpoch);

        reopened.MarkIngestEpochCurrent();
        reopened.Flush();
        Assert.Equal(EncryptedTier2Store.CurrentIngestEpoch, new EncryptedTier2Store(path, key).LoadedIngestEpoch);
    }

    [Fact]
    public void QuantityExtractorConvertsUnitsThroughSi()
    {
        var found = QuantityExtractor.Extract(new English(), "The road is 5 km long and the car drives 90 km/h.");
        Assert.Equal(2, found.Count);
        Assert.Equal(5000, found[0].SiValue, 6);
        Assert.Equal(Dimension.LengthDim, found[0].Dimension);
        Assert.Equal(25, found[1].SiValue, 6);
        Assert.Equal(Dimension.Speed, found[1].Dimension);
        Assert.Null(UnitSystem.From(1, "furlong"));

        // A derived speed shows its value in the units its text names, and keeps the SI value.
        var speed = QuantitativeSolver.Solve(Dimension.Speed,
            [new("distance", UnitSystem.From(120, "cm")!), new("time", UnitSystem.From(2, "s")!)])!.Result;
        Assert.Equal(("60 cm/(s)", 0.6), (speed.Display, speed.SiValue));
    }

    [Fact]
    public void UnitConversionBuiltinConvertsSecondsWrittenAsS()
    {
        var tool = new UnitConversionBuiltin();
        Assert.True(tool.TryMatch("convert 90 s to minutes", out var match));
        Assert.Contains("1.5", tool.Invoke(match));
    }

    [Fact]
    public void ArithmeticReadsASpeedInMilesPerHourOverMinutesAsADistance()
    {
        var tool = new ArithmeticBuiltin();
        Assert.True(tool.TryMatch("A car travels 60 miles per hour for 30 minutes. How far does it go?", out var match));
        Assert.Equal("30.", tool.Invoke(match));
    }

    [Fact]
    public void NumbersAndUnitsKeepTheirMagnitude()
    {
        var lang = new English();
        Assert.Equal("10,000,000,000,000,000,000", NumberRender.Humanize(1e19));
        Assert.DoesNotContain(QuantityExtractor.Extract(lang, "The wire is .5 m thick."), q => q.SiValue == 5);
        Assert.Contains(SituationExtractor.TryBuild(lang, "Tom read for half an hour.").Quantities,
            q => q.Value == 0.5 && q.UnitOrRole == "hours");
        // A rate written as one token keeps its number, and a known abbreviation gives its units.
        Assert.Contains(SituationExtractor.TryBuild(lang, "A car drives 60km/h for 2 hours.").Quantities,
            q => q.Value == 60 && q.UnitOrRole == "kilometer" && q.PerPeriod == "hour");
        Assert.Contains(SituationExtractor.TryBuild(lang, "A worker earns 20/h for 8 hours.").Quantities, q => q.Value == 20);
        Assert.Equal(new UnitConversionQuery(1, "mile", "feet"), UnitConversionQuery.Read(lang, "how many feet are in one mile"));
        Assert.Null(UnitConversionQuery.Read(lang, "how many feet are in two miles"));

        var thing = LexFeature.KindThing;
        var addends = QuantityAttribution.HomogeneousAddends(new[]
        {
            new SituationQuantity(3, "apples", Features: thing, BoundEntity: "tom"),
            new SituationQuantity(4, "apples", Features: thing, BoundEntity: "ann"),
            new SituationQuantity(5, "pears", Features: thing, BoundEntity: "tom"),
        });
        Assert.Equal(2, addends.Count);
    }

    [Fact]
    public void FormPatternMinerLearnsStanzaShapeFromSpecimens()
    {
        var blocks = new[]
        {
            "== Examples ==",
            "An old silent pond", "A frog jumps into the pond", "Splash silence again", "",
            "Autumn moonlight falls", "A worm digs silently on", "Into the chestnut", "",
            "This prose line is far too long to be read as a line of verse by the miner at all.",
        };
        var mined = FormPatternMiner.MineVerse(blocks, new English(), new EngineVocab());
        Assert.NotNull(mined);
        Assert.Equal(3, mined.Verse.LineCount);
        Assert.Equal(2, mined.Corroboration);
    }
}
