/*
 * Builds the primer catalog by merging primers defined in code with primers read from
 * `*.primer.json` files in an optional directory. `All` loads the bundled entries first, then lets
 * each disk file replace any entry with the same category and id. It returns the merged set sorted
 * by category, then by title. `Bundled` builds fresh definitions on every access; both builders
 * share `Fetch` for their ingest steps.
 */
using Brabevex.Engine.Primers;

namespace Brabevex.Engine.External.Primers;

/// <summary>
/// Built-in curated primers plus optional directory-loaded <c>*.primer.json</c> definitions.
/// </summary>
public static class CuratedPrimerCatalog
{
    /// <summary>
    /// Lists catalog entries: bundled + optional disk scan (directory overrides bundled by <see cref="PrimerDefinition.Id"/> + <see cref="PrimerDefinition.Category"/>).
    /// </summary>
    public static IReadOnlyList<PrimerDefinition> All(string? primersDirectory = null)
    {
        // Keys compare case-insensitively, so "Science"/"science-basics-v1" and
        // "SCIENCE"/"Science-Basics-V1" collide, and a disk file overrides a bundled primer
        // regardless of casing.
        var map = new Dictionary<string, PrimerDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Bundled)
            map[Key(p)] = p;

        // A null, empty or missing directory is not an error; the result is just the bundled
        // primers.
        if (!string.IsNullOrEmpty(primersDirectory) && Directory.Exists(primersDirectory))
        {
            // If two files share a key, the one enumerated last wins, and enumeration order is
            // left to the file system.
            foreach (var file in Directory.EnumerateFiles(primersDirectory, "*.primer.json"))
            {
                // An unreadable or non-deserializable file makes `ReadFile` throw, and the whole
                // listing fails rather than skipping that file.
                var loaded = PrimerJsonReader.ReadFile(file);
                map[Key(loaded)] = loaded;
            }
        }

        // Both sort keys ignore case; Geography entries sort ahead of Science entries.
        return map.Values
            .OrderBy(p => p.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Built-in curated primers only (illustrative, not exhaustive; no disk I/O).
    /// </summary>
    public static IReadOnlyList<PrimerDefinition> Bundled =>
    [
        BuildWorldCapitals(),
        BuildScienceBasics()
    ];

    /// <summary>
    /// Whether an entry looks like contract-test scaffolding rather than a user-facing curated primer.
    /// </summary>
    public static bool IsTestArtifact(PrimerDefinition primer) =>
        primer.Category.Equals("Test", StringComparison.OrdinalIgnoreCase) ||
        primer.Id.StartsWith("test-primer-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The NUL separator keeps the two parts distinct, so category "ab" with id "c" and category
    /// "a" with id "bc" give different keys.
    /// </summary>
    private static string Key(PrimerDefinition primer) => primer.Category + "\0" + primer.Id;

    /// <summary>
    /// Five page fetches come before two test queries that check for a substring, and verification
    /// passes when at least half of the tests pass.
    /// </summary>
    private static PrimerDefinition BuildWorldCapitals() => new()
    {
        Id = "geography-world-capitals-v1",
        Title = "World Capitals",
        Category = "Geography",
        Author = "fenvinor",
        PriceCents = 0,
        EstimatedMinutes = 4,
        EstimatedSizeMb = 8,
        Steps =
        [
            Fetch("https://en.wikipedia.org/wiki/Paris"),
            Fetch("https://en.wikipedia.org/wiki/London"),
            Fetch("https://en.wikipedia.org/wiki/Tokyo"),
            Fetch("https://en.wikipedia.org/wiki/Berlin"),
            Fetch("https://en.wikipedia.org/wiki/Rome"),
            new PrimerStep { Action = PrimerStepAction.TestQuery, Prompt = "what is paris", ExpectContains = "France" },
            new PrimerStep { Action = PrimerStepAction.TestQuery, Prompt = "what is tokyo", ExpectContains = "Japan" },
        ],
        Verify = new PrimerVerify(MinTestsPassedRatio: 0.5)
    };

    /// <summary>
    /// Its test queries set no `ExpectContains`, so no answer substring is asserted.
    /// </summary>
    private static PrimerDefinition BuildScienceBasics() => new()
    {
        Id = "science-basics-v1",
        Title = "Science Basics",
        Category = "Science",
        Author = "fenvinor",
        PriceCents = 0,
        EstimatedMinutes = 6,
        EstimatedSizeMb = 12,
        Steps =
        [
            Fetch("https://en.wikipedia.org/wiki/Photosynthesis"),
            Fetch("https://en.wikipedia.org/wiki/Gravity"),
            Fetch("https://en.wikipedia.org/wiki/Atom"),
            Fetch("https://en.wikipedia.org/wiki/DNA"),
            Fetch("https://en.wikipedia.org/wiki/Electricity"),
            new PrimerStep { Action = PrimerStepAction.TestQuery, Prompt = "what is photosynthesis" },
            new PrimerStep { Action = PrimerStepAction.TestQuery, Prompt = "what is gravity" },
        ],
        Verify = new PrimerVerify(MinTestsPassedRatio: 0.5)
    };

    /// <summary>
    /// Builds a `FetchAndIngest` step carrying only the URL.
    /// </summary>
    private static PrimerStep Fetch(string url) => new()
    {
        Action = PrimerStepAction.FetchAndIngest,
        Url = url
    };
}
