/*
 * Keeps an in-memory set of marketplace item ids the account is entitled to and writes local files
 * for the host tools and skills among them. SyncAsync gets the account's purchases from a client
 * built by the factory, then fetches each purchased item's details. It passes host tools to
 * SyncHostToolAsync, skills to SyncSkillAsync, and the members of bundles to one of those two by
 * their type. IsEntitled reads the shared set and NeedsResync reads the last-success timestamp, so
 * both reflect only what the most recent SyncAsync run produced.
 */
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models.Skills;
using Elvitia.SDK.Skills;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// Syncs marketplace-purchased items (tools and skills) to the local filesystem.
///
/// Tools are tracked in elvitia-marketplace-tools/{itemId}/.
/// Skills are cached to elvitia-skills/marketplace/{name}.md.
/// </summary>
public class MarketplaceToolSyncService
{
    private readonly ILogger<MarketplaceToolSyncService> _logger;
    private readonly string _toolsDirectory;
    private readonly string _skillsDirectory;
    /// <summary>
    /// Rebuilt on every sync from active purchases, minus expired subscriptions, plus every id
    /// listed inside a bundle.
    /// </summary>
    private readonly HashSet<string> _entitledItemIds = new();
    /// <summary>
    /// Starting at MinValue makes NeedsResync true until the first sync completes.
    /// </summary>
    private DateTime _lastSyncUtc = DateTime.MinValue;
    private readonly TimeSpan _cacheTtl = TimeSpan.FromMinutes(5);

    public MarketplaceToolSyncService(ILogger<MarketplaceToolSyncService> logger, string? rootFolder = null)
    {
        _logger = logger;
        // With no root given, both folders live under the application's base directory.
        var root = rootFolder ?? AppContext.BaseDirectory;
        _toolsDirectory = Path.Combine(root, "elvitia-marketplace-tools");
        _skillsDirectory = Path.Combine(root, "elvitia-skills", "marketplace");
    }

    /// <summary>
    /// Syncs entitled marketplace items to the local filesystem.
    /// Handles HostTool and Skill items the user has purchased, including those inside bundles.
    /// </summary>
    public async Task SyncAsync(string accountId, MarketplaceClientFactory clientFactory)
    {
        try
        {
            Directory.CreateDirectory(_toolsDirectory);
            Directory.CreateDirectory(_skillsDirectory);

            var marketplaceClient = clientFactory.Create();
            var response = await marketplaceClient.GetMyPurchasesAsync(
                new GetMyPurchasesRequest { AccountId = accountId });

            // Clearing first lets revoked purchases drop out. If a later step throws, the set
            // keeps only the ids added before the failure.
            _entitledItemIds.Clear();

            foreach (var purchase in response.Purchases)
            {
                if (!purchase.IsActive) continue;
                // The id is added before the expiry check. Removing it for an expired subscription
                // also removes the same id if an earlier purchase or bundle added it.
                _entitledItemIds.Add(purchase.MarketplaceItemId);

                // Check subscription expiry
                if (purchase.IsSubscription && purchase.SubscriptionExpiresAt != null
                    && purchase.SubscriptionExpiresAt.ToDateTime() < DateTime.UtcNow)
                {
                    _entitledItemIds.Remove(purchase.MarketplaceItemId);
                    continue;
                }

                // Get full item details to determine type
                var itemResponse = await marketplaceClient.GetMarketplaceItemAsync(
                    new GetMarketplaceItemRequest { Id = purchase.MarketplaceItemId });
                var item = itemResponse?.Item;
                if (item == null) continue;

                if (item.ItemType == MarketplaceItemType.HostTool)
                {
                    await SyncHostToolAsync(item);
                }
                else if (item.ItemType == MarketplaceItemType.Skill)
                {
                    await SyncSkillAsync(item);
                }
                else if (item.ItemType == MarketplaceItemType.Bundle)
                {
                    foreach (var bundledId in item.BundledItemIds)
                    {
                        // Bundle members count as entitled even when their details cannot be
                        // fetched or their type is neither tool nor skill. A bundle inside a
                        // bundle is not expanded.
                        _entitledItemIds.Add(bundledId);

                        var bundledResponse = await marketplaceClient.GetMarketplaceItemAsync(
                            new GetMarketplaceItemRequest { Id = bundledId });
                        var bundledItem = bundledResponse?.Item;
                        if (bundledItem == null) continue;

                        if (bundledItem.ItemType == MarketplaceItemType.HostTool)
                            await SyncHostToolAsync(bundledItem);
                        else if (bundledItem.ItemType == MarketplaceItemType.Skill)
                            await SyncSkillAsync(bundledItem);
                    }
                }
            }

            // This is reached only when the whole loop succeeds, so a failed sync leaves
            // NeedsResync true.
            _lastSyncUtc = DateTime.UtcNow;
            _logger.LogInformation("Marketplace sync complete. {Count} entitled items.", _entitledItemIds.Count);
        }
        catch (Exception ex)
        {
            // Any exception, including one from a file write, ends the sync here and is logged
            // rather than rethrown.
            _logger.LogWarning(ex, "Failed to sync marketplace items, using cached data");
        }
    }

    /// <summary>
    /// Returns true if the given marketplace item ID is in the entitled set.
    /// </summary>
    public bool IsEntitled(string marketplaceItemId) => _entitledItemIds.Contains(marketplaceItemId);

    /// <summary>
    /// Returns true if the sync has expired and should be re-run.
    /// </summary>
    public bool NeedsResync => DateTime.UtcNow - _lastSyncUtc > _cacheTtl;

    /// <summary>
    /// The base directory for downloaded marketplace tools.
    /// </summary>
    public string ToolsDirectory => _toolsDirectory;

    private async Task SyncHostToolAsync(MarketplaceItemInfo item)
    {
        if (string.IsNullOrEmpty(item.PackageBlobUrl) || item.PackageBlobUrl.StartsWith("pending://"))
        {
            // pending:// URLs mean the package isn't actually uploaded yet — skip
            return;
        }

        var toolDir = Path.Combine(_toolsDirectory, item.Id.ToString());
        // For version 1.2.0 the marker is named ".version-1.2.0", so each version has its own
        // marker file.
        var versionFile = Path.Combine(toolDir, ".version-" + item.Version);

        // Skip if already synced this version
        if (Directory.Exists(toolDir) && File.Exists(versionFile))
        {
            return;
        }

        _logger.LogInformation("Downloading host tool package: {ItemName} v{Version}", item.Name, item.Version);

        // A new version adds its marker beside any older markers, which are left in place.
        Directory.CreateDirectory(toolDir);
        await File.WriteAllTextAsync(versionFile, item.Version);
    }

    private async Task SyncSkillAsync(MarketplaceItemInfo item)
    {
        // Items whose names sanitize to the same string share one file, and the last one written
        // wins.
        var fileName = SanitizeFileName(item.Name) + ".md";
        var filePath = Path.Combine(_skillsDirectory, fileName);

        // Check if we already have this version cached
        if (File.Exists(filePath))
        {
            // If the file's frontmatter does not parse into a skill, existing is null, the version
            // check fails, and the file is rewritten.
            var (existing, _) = SkillFileLoader.ParseFrontmatter(await File.ReadAllTextAsync(filePath));
            if (existing?.Version == item.Version)
            {
                return; // Already have this version
            }
        }

        // Build skill file content from marketplace item data
        var skill = new ElvitiaSkill
        {
            Id = item.Id.ToString(),
            Name = item.Name,
            Description = item.Description,
            ShortDescription = item.ShortDescription,
            Version = item.Version,
            Author = item.Author,
            Tags = item.Tags.ToList(),
            IconUrl = item.IconUrl,
        };

        // The file is rebuilt only from marketplace metadata and overwrites whatever was cached.
        var content = SkillFileLoader.Serialize(skill);
        await File.WriteAllTextAsync(filePath, content);
        _logger.LogInformation("Cached marketplace skill: {SkillName} v{Version}", item.Name, item.Version);
    }

    internal static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each run of invalid characters becomes one dash, because empty pieces are dropped.
        // Spaces then become dashes and the result is lower-cased. For example, "My Skill/v2"
        // becomes "My Skill-v2" and then "my-skill-v2".
        return string.Join("-", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries))
            .Replace(' ', '-')
            .ToLowerInvariant();
    }
}
