/*
 * Supplies a fixed set of writing-form reference pages and writes each one into the research cache
 * through the ingest helper. The pages are poem descriptions with samples, plus sectioned outlines
 * for essays, plans, lesson plans, checklists and stories. The outline arrays are declared before
 * the page list, and static initializers run in textual order. Moving the page list above the
 * arrays would make it capture nulls. Seeding is a single pass over the pages and returns nothing.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Ingest;

public static class WritingFormsStructureSeed
{
    /// <summary>
    /// Each outline array is a flat list that alternates a section heading with one sentence about
    /// that section. Both strings are handed on as separate passages, so a heading is a passage of
    /// its own. EssayA describes the sections, while EssayB phrases them as instructions.
    /// </summary>
    private static readonly string[] EssayA = new[]
    {
        "Introduction","The introduction opens with the main idea and why the subject matters to the reader at the start of the essay.",
        "Body","The body develops evidence, background, and examples that support the main idea across several clear points.",
        "Conclusion","The conclusion restates the main idea and closes with a clear takeaway the reader can keep."
    };
    private static readonly string[] EssayB = new[]
    {
        "Introduction","Open the essay by naming the subject and the claim the piece will develop for the reader.",
        "Body","Expand the claim with detail, context, and supporting points drawn from what is known about the subject.",
        "Conclusion","Close the essay by summarizing the claim and looking ahead."
    };
    /// <summary>
    /// MarketingA and the other A outlines below phrase each section as an instruction, while their
    /// B counterparts describe the same sections; each pair keeps the same headings in the same
    /// order.
    /// </summary>
    private static readonly string[] MarketingA = new[]
    {
        "Market","Describe who the product is for and what demand looks like in the target market segment.",
        "Offer","Explain what is sold and why the offer is distinct from alternatives buyers already know.",
        "Channels","List where customers hear about the offer and how they reach it.",
        "Goals","State measurable outcomes and a timeline for marketing success."
    };
    private static readonly string[] MarketingB = new[]
    {
        "Market","The market section profiles customers and the need the product addresses in plain language.",
        "Offer","The offer section names the product, price position, and unique value for those customers.",
        "Channels","The channels section covers discovery paths such as search, social, retail, and partnerships.",
        "Goals","The goals section sets targets for reach, conversion, and revenue over a defined period."
    };
    private static readonly string[] BusinessA = new[]
    {
        "Summary","Give a one page overview of the business idea and who it serves.",
        "Market","Describe customers, competition, and demand for the business.",
        "Operations","Explain how work gets done day to day and who does it.",
        "Finance","Outline costs, revenue paths, and runway for the business."
    };
    /// <summary>
    /// BusinessB states what each section covers rather than what to write in it, using shorter
    /// sentences than BusinessA.
    /// </summary>
    private static readonly string[] BusinessB = new[]
    {
        "Summary","The summary states the business purpose and its core offer.",
        "Market","The market covers target buyers and competing options.",
        "Operations","Operations cover staffing, process, and delivery of the work.",
        "Finance","Finance covers funding needs, costs, and expected returns."
    };
    private static readonly string[] LessonA = new[]
    {
        "Objectives","State what learners will be able to do after the lesson ends.",
        "Materials","List tools, texts, and supplies needed for the lesson activities.",
        "Activities","Sequence teaching steps and practice the learners will complete.",
        "Assessment","Describe how learning is checked during or after the lesson."
    };
    private static readonly string[] LessonB = new[]
    {
        "Objectives","Objectives name the skills and knowledge the lesson targets.",
        "Materials","Materials include books, media, and equipment for each activity.",
        "Activities","Activities move from introduction through guided practice.",
        "Assessment","Assessment uses questions, tasks, or products to verify learning."
    };
    /// <summary>
    /// Checklists and stories, like essays, use three sections rather than four, so these arrays
    /// hold six strings each.
    /// </summary>
    private static readonly string[] ChecklistA = new[]
    {
        "Prepare","List items and setup steps required before the work begins.",
        "Do","List the core steps carried out while the work is underway.",
        "Finish","List closing checks and verification steps after the work ends."
    };
    private static readonly string[] ChecklistB = new[]
    {
        "Prepare","Preparation covers gathering tools and confirming readiness.",
        "Do","Execution covers the main actions in order without skipping steps.",
        "Finish","Finish covers cleanup, review, and sign off on completed work."
    };
    /// <summary>
    /// StoryA and StoryB each back two sources in the page list: the story and the three-paragraph
    /// story.
    /// </summary>
    private static readonly string[] StoryA = new[]
    {
        "Setting","Describe where and when the story opens for the reader.",
        "Conflict","Explain what goes wrong or what is at stake in the story.",
        "Resolution","Show how the story settles and what changes for the characters."
    };
    private static readonly string[] StoryB = new[]
    {
        "Setting","The setting places the characters in a clear time and place.",
        "Conflict","The conflict raises a problem the characters must face.",
        "Resolution","The resolution closes the arc with a consequence or change."
    };

    /// <summary>
    /// Each entry pairs a source string with its passages. The poem entries hold an explanatory
    /// sentence followed by sample poems whose lines are separated by newline characters. Several
    /// sources share one array; for example, the essay and short-essay sources both use EssayA, so
    /// identical passages are cached under each of those sources.
    /// </summary>
    public static IReadOnlyList<(string Source, IReadOnlyList<string> Passages)> Pages { get; } =
    [
        ("https://curated.elvitia/writing-forms/haiku",["A haiku is a short poem with three lines of five, seven, and five syllables.","The classic pattern is five seven five syllables per line.","quiet pond morning\nfrog jumps into still water\nsound of the splash","autumn maple leaf\nfalls on the cold quiet path\nwind carries it on"]),
        ("https://curated.elvitia/writing-forms/limerick",["A limerick has five lines with a short long long short short rhythm often counted as eight, eight, five, five, and eight syllables.","There once was a cat from the coast\nWho loved to eat buttered toast\nHe jumped on the chair\nWith elegant flair\nAnd claimed it as his favorite post"]),
        ("https://curated.elvitia/writing-forms/poem",["A short poem often uses four lines of six, six, six, and six syllables for a simple free-verse sample.","rain on the green leaves\nsoft wind moves the cold branches\npuddles hold the sky\nevening comes quiet"]),
        ("https://curated.elvitia/writing-forms/short-poem",["A short poem can use four lines of six syllables each as a simple measured pattern.","rain on the green leaves\nsoft wind moves the cold branches\npuddles hold the sky\nevening comes quiet"]),
        ("https://curated.elvitia/writing-forms/essay",EssayA),
        ("https://curated.elvitia/writing-forms/essay-sample",EssayB),
        ("https://curated.elvitia/writing-forms/short-essay",EssayA),
        ("https://curated.elvitia/writing-forms/short-essay-sample",EssayB),
        ("https://curated.elvitia/writing-forms/marketing-plan",MarketingA),
        ("https://curated.elvitia/writing-forms/marketing-plan-sample",MarketingB),
        ("https://curated.elvitia/writing-forms/business-plan-outline",BusinessA),
        ("https://curated.elvitia/writing-forms/business-plan-outline-sample",BusinessB),
        ("https://curated.elvitia/writing-forms/lesson-plan",LessonA),
        ("https://curated.elvitia/writing-forms/lesson-plan-sample",LessonB),
        ("https://curated.elvitia/writing-forms/checklist",ChecklistA),
        ("https://curated.elvitia/writing-forms/checklist-sample",ChecklistB),
        ("https://curated.elvitia/writing-forms/story",StoryA),
        ("https://curated.elvitia/writing-forms/story-sample",StoryB),
        ("https://curated.elvitia/writing-forms/3-paragraph-story",StoryA),
        ("https://curated.elvitia/writing-forms/3-paragraph-story-sample",StoryB),
    ];

    /// <summary>
    /// Walks the pages in list order and writes each one with the same fetchedAt and cacheRoot,
    /// passed through unchanged, so a null cacheRoot reaches the helper as null. The writes are not
    /// wrapped, so an exception from the helper ends the loop and the later pages are not written.
    /// </summary>
    public static void Seed(string? cacheRoot = null, ulong fetchedAt = 1UL)
    {
        foreach (var (source, passages) in Pages)
            IngestHelpers.WriteResearchCache(source, passages, fetchedAt, cacheRoot);
    }
}
