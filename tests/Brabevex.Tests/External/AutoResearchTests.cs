using Brabevex.Engine.External.Research;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Tests.External;

public class AutoResearchTests
{
    [Fact]
    public void Adapter_IngestsTheHitsOfAFrozenPelberoAnswer()
    {
        var dir = Directory.CreateTempSubdirectory("research").FullName;
        var corpus = Path.Combine(dir, "corpus");
        Directory.CreateDirectory(FrozenCorpusFetcher.FetchDir(corpus));
        // The tier searches by the query shaped from the gap, and the frozen page is filed under its key.
        var query = Brabevex.Engine.Research.ResearchQueryShaper.Primary("ferret", "what is a ferret");
        var key = PelberoUrl.CacheKeyFor(SourceKind.WikipediaKnowledgeBase, query);
        var envelope = System.Text.Json.JsonSerializer.Serialize(new
        {
            results = new[] { new { url = "https://en.wikipedia.org/wiki/Ferret", title = "Ferret", markdown = File.ReadAllText("External/ferret-article.md") } },
        });
        File.WriteAllText(Path.Combine(FrozenCorpusFetcher.FetchDir(corpus), FrozenCorpusFetcher.FileNameFor(key) + ".body"), envelope);

        var tier2 = LocalTier2.Open(Path.Combine(dir, "brain"));
        var language = new English();
        var ingester = new DefaultResearchIngester(new ArticleIngester.ResearchContext(
            tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles, tier2.Grammar, new TripleAttrStore(),
            tier2.Ngrams, language, CacheRoot: Path.Combine(dir, "cache")));
        var adapter = new AutoResearchAdapter(new FrozenCorpusFetcher(corpus), null, ingester,
            SearchLedger.InMemory(), null, language);

        int added = adapter.Research("ferret", "what is a ferret", Tracer.Null());

        Assert.True(added > 0);
        Assert.Equal(added, tier2.Grammar.Count);
        Assert.Single(tier2.Articles.All);
    }

    [Fact]
    public void RebuildFromCache_KeepsTheBrainWhenASourceHasNoCachedPage()
    {
        var dir = Directory.CreateTempSubdirectory("rebuild").FullName;
        var cache = Path.Combine(dir, "cache");
        var tier2 = LocalTier2.Open(Path.Combine(dir, "brain"));
        var ctx = new ArticleIngester.ResearchContext(
            tier2.Vocab, tier2.Compounds, tier2.Entities, tier2.Articles, tier2.Grammar, new TripleAttrStore(),
            tier2.Ngrams, new English(), CacheRoot: cache);
        var text = File.ReadAllText("External/ferret-article.md");
        foreach (var url in new[] { "https://example.org/ferret", "https://example.org/ferrets" })
            ArticleIngester.IngestResearchMarkdown(ctx, text, url, "ferret", new Source(SourceKind.Web, url, 1));
        File.Delete(IngestHelpers.CachePathForSource("https://example.org/ferrets", cache));
        int facts = tier2.Grammar.Count;

        var result = BrainRebuild.RebuildFactsFromCache(ctx);

        Assert.Equal(2, tier2.Articles.All.Count());
        Assert.Equal(facts, tier2.Grammar.Count);
        Assert.Equal((false, 1), (result.Rebuilt, result.SourcesMissingCache));
    }

    [Fact]
    public void MarkdownClean_KeepsAdjacentNonAsciiLetters_AndRepairedOnes()
    {
        Assert.Equal("Moscow is Москва — “the capital”.", MarkdownClean.CleanMarkdown("Moscow is Москва — “the capital”."));
        Assert.Equal("caféé", MarkdownClean.RepairMojibake("cafÃ©Ã©"));
    }

    [Fact]
    public void MarkdownClean_KeepsProseWithALoneLessThan_OrAChromeWordInsideAWord()
    {
        Assert.Contains("3 < 5 holds", MarkdownClean.CleanMarkdown("Note that 3 < 5 holds.\n\nThe second line stays."));
        Assert.Contains("The second line stays.", MarkdownClean.CleanMarkdown("Note that 3 < 5 holds.\n\nThe second line stays."));
        var community = MarkdownClean.CleanFor(SourceKind.Community, "The bug was reported and the file saved.\npermalink save report");
        Assert.Contains("The bug was reported and the file saved.", community);
        Assert.DoesNotContain("permalink", community);
    }
}
