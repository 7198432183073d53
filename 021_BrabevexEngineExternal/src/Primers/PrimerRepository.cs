/*
 * Stores primer definitions as Cosmos DB items in the primers container of the configured
 * database, partitioned by category, and converts between PrimerDefinition and its stored document
 * form. Point reads and deletes need both id and category, while listing and purging use SQL
 * queries paged through an iterator. Upsert reads the existing item first so its creation time
 * survives updates. Not-found responses become null or a no-op rather than exceptions.
 */
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;
using Brabevex.Engine.External.CosmosDb;
using Brabevex.Engine.Primers;

namespace Brabevex.Engine.External.Primers;

/// <summary>
/// Cosmos-backed primer catalogue (container <c>primers</c>, partition /category).
/// </summary>
public sealed class PrimerRepository
{
    private readonly CosmosClient _cosmos;
    private readonly CosmosOptions _options;

    public PrimerRepository(CosmosClient cosmos, CosmosOptions options)
    {
        ArgumentNullException.ThrowIfNull(cosmos);
        ArgumentNullException.ThrowIfNull(options);
        _cosmos = cosmos;
        _options = options;
    }

    private Container Container =>
        _cosmos.GetDatabase(_options.DatabaseName).GetContainer("primers");

    public async Task<IReadOnlyList<PrimerDefinition>> ListAsync(string? category, CancellationToken ct)
    {
        // With no category the query spans every partition. Otherwise the category is bound as a
        // parameter rather than concatenated into the SQL text.
        var query = string.IsNullOrEmpty(category)
            ? new QueryDefinition("SELECT * FROM c")
            : new QueryDefinition("SELECT * FROM c WHERE c.category = @cat")
                .WithParameter("@cat", category);

        var results = new List<PrimerDefinition>();
        using var iter = Container.GetItemQueryIterator<PrimerCosmosDocument>(query);
        // Results arrive in pages, and the loop reads until the iterator reports no more. The list
        // therefore holds every match, or is empty if nothing matched.
        while (iter.HasMoreResults)
        {
            var page = await iter.ReadNextAsync(ct).ConfigureAwait(false);
            foreach (var doc in page)
                results.Add(ToDefinition(doc));
        }

        return results;
    }

    public async Task<PrimerDefinition?> GetAsync(string id, string category, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(category);

        try
        {
            // A missing item yields null through the 404 filter below. Any other Cosmos error,
            // such as throttling, propagates to the caller.
            var response = await Container
                .ReadItemAsync<PrimerCosmosDocument>(id, new PartitionKey(category), cancellationToken: ct)
                .ConfigureAwait(false);
            return ToDefinition(response.Resource);
        }
        catch (CosmosException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task UpsertAsync(PrimerDefinition primer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(primer);
        var doc = ToDocument(primer);
        var now = DateTimeOffset.UtcNow;
        doc.UpdatedAt = now;
        var existing = await ReadDocumentAsync(primer.Id, primer.Category, ct).ConfigureAwait(false);
        // A new item gets the current time; an existing one keeps its stored CreatedAt.
        doc.CreatedAt = existing is null ? now : existing.CreatedAt;
        await Container
            .UpsertItemAsync(doc, new PartitionKey(primer.Category), cancellationToken: ct)
            .ConfigureAwait(false);
    }

    public async Task DeleteAsync(string id, string category, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(category);
        // Deleting an absent item is a silent no-op, which lets PurgeTestPrimersAsync tolerate
        // items already removed.
        try
        {
            await Container
                .DeleteItemAsync<PrimerCosmosDocument>(id, new PartitionKey(category), cancellationToken: ct)
                .ConfigureAwait(false);
        }
        catch (CosmosException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
        }
    }

    /// <summary>Removes all primers in the Test category or whose id starts with <c>test-primer-</c>.</summary>
    public async Task<int> PurgeTestPrimersAsync(CancellationToken ct)
    {
        // For example, {id "test-primer-7", category "Math"} and {id "intro", category "Test"}
        // both match. {id "Test-primer-7", category "Math"} does not, because STARTSWITH compares
        // case-sensitively by default. Only id and category are projected, since that is all a
        // delete needs.
        var query = new QueryDefinition(
            "SELECT c.id, c.category FROM c WHERE c.category = @cat OR STARTSWITH(c.id, @prefix)")
            .WithParameter("@cat", "Test")
            .WithParameter("@prefix", "test-primer-");

        var removed = 0;
        using var iter = Container.GetItemQueryIterator<PrimerRef>(query);
        while (iter.HasMoreResults)
        {
            var page = await iter.ReadNextAsync(ct).ConfigureAwait(false);
            foreach (var doc in page)
            {
                // Each match is deleted with its own call inside the paging loop. The counter
                // counts matches, so an item that was already gone still adds one.
                await DeleteAsync(doc.Id, doc.Category, ct).ConfigureAwait(false);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Performs the same lookup as GetAsync but returns the stored document unconverted, so
    /// UpsertAsync can reach its CreatedAt.
    /// </summary>
    private async Task<PrimerCosmosDocument?> ReadDocumentAsync(string id, string category, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(category);
        try
        {
            var response = await Container
                .ReadItemAsync<PrimerCosmosDocument>(id, new PartitionKey(category), cancellationToken: ct)
                .ConfigureAwait(false);
            return response.Resource;
        }
        catch (CosmosException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Projection target for the purge query. The JsonProperty names bind the lowercase id and
    /// category fields that the SELECT returns.
    /// </summary>
    private sealed class PrimerRef
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("category")]
        public string Category { get; set; } = string.Empty;
    }

    /// <summary>
    /// Copies the stored fields across, parses each step's action string back into the enum and
    /// keeps a null Verify as null. Enum.TryParse also accepts numeric strings, so an action stored
    /// as "2" becomes enum value 2 whether or not a member has that value.
    /// </summary>
    internal static PrimerDefinition ToDefinition(PrimerCosmosDocument doc) =>
        new()
        {
            Id = doc.Id,
            Title = doc.Title,
            Category = doc.Category,
            Author = doc.Author,
            PriceCents = doc.PriceCents,
            EstimatedMinutes = doc.EstimatedMinutes,
            EstimatedSizeMb = doc.EstimatedSizeMb,
            Steps = doc.Steps.Select(s => new PrimerStep
            {
                Action = ParseAction(s.Action),
                Url = s.Url,
                Prompt = s.Prompt,
                ExpectContains = s.ExpectContains,
                MinSupport = s.MinSupport,
            }).ToArray(),
            Verify = doc.Verify is null ? null : new PrimerVerify(doc.Verify.MinTestsPassedRatio),
        };

    /// <summary>
    /// Inverse of ToDefinition: each action is stored by enum name through ToString, and the
    /// timestamp fields are left for UpsertAsync to set.
    /// </summary>
    internal static PrimerCosmosDocument ToDocument(PrimerDefinition def) =>
        new()
        {
            Id = def.Id,
            Title = def.Title,
            Category = def.Category,
            Author = def.Author,
            PriceCents = def.PriceCents,
            EstimatedMinutes = def.EstimatedMinutes,
            EstimatedSizeMb = def.EstimatedSizeMb,
            Steps = def.Steps.Select(s => new PrimerStepDocument
            {
                Action = s.Action.ToString(),
                Url = s.Url,
                Prompt = s.Prompt,
                ExpectContains = s.ExpectContains,
                MinSupport = s.MinSupport,
            }).ToList(),
            Verify = def.Verify is null
                ? null
                : new PrimerVerifyDocument { MinTestsPassedRatio = def.Verify.MinTestsPassedRatio },
        };

    /// <summary>
    /// Unknown or missing action names fall back to FetchAndIngest instead of failing the whole read, and
    /// matching ignores case, so "testquery" and "TestQuery" are equivalent.
    /// </summary>
    private static PrimerStepAction ParseAction(string action) =>
        Enum.TryParse<PrimerStepAction>(action, ignoreCase: true, out var a)
            ? a
            : PrimerStepAction.FetchAndIngest;
}
