using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Elvitia.SDK.Models.Skills;
using Elvitia.SDK.Skills;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// Keeps the Orc's required skills as skill files in elvitia-skills/required/{name}.md under the
/// root folder.
/// </summary>
public class SkillSyncService
{
    private readonly ISettingsService _settings;
    private readonly HostClientKeyProvider _keys;
    private readonly ILogger<SkillSyncService> _logger;

    public SkillSyncService(ISettingsService settings, HostClientKeyProvider keys, ILogger<SkillSyncService> logger)
    {
        _settings = settings;
        _keys = keys;
        _logger = logger;
    }

    /// <summary>
    /// Fetches the required skills (through <paramref name="client"/>, else the configured Orc)
    /// and writes each one whose version changed. Failures are logged; the files on disk stay.
    /// </summary>
    public async Task SyncRequiredSkillsAsync(SkillsProto.SkillsProtoClient? client = null)
    {
        // Any failure, including a failed connection, ends the whole sync; skill files written
        // before it stay written.
        try
        {
            // A client passed in is used as given; otherwise a new one is built on each call from
            // the host's keys.
            client ??= new SkillsProto.SkillsProtoClient(OrcConnection.Create(_keys));
            var response = await client.GetRequiredSkillsAsync(new GetRequiredSkillsRequest());
            var folder = Path.Combine(_settings.GetRootFolder(), "elvitia-skills", "required");
            Directory.CreateDirectory(folder);

            foreach (var info in response.Skills)
            {
                var path = Path.Combine(folder, MarketplaceToolSyncService.SanitizeFileName(info.Name) + ".md");
                // A file is skipped only when its frontmatter version equals the Orc's; a file
                // whose frontmatter yields no skill is rewritten.
                if (File.Exists(path) && SkillFileLoader.ParseFrontmatter(await File.ReadAllTextAsync(path)).Skill?.Version == info.Version)
                    continue;

                var skill = new ElvitiaSkill
                {
                    Id = info.Id,
                    Name = info.Name,
                    Description = info.Description,
                    ShortDescription = info.ShortDescription,
                    Version = info.Version,
                    Author = info.Author,
                    Tags = info.Tags.ToList(),
                    IconUrl = info.IconUrl,
                };
                // The frontmatter comes first and the prompt template follows it, so
                // ParseFrontmatter can read the version back on the next sync.
                await File.WriteAllTextAsync(path, SkillFileLoader.Serialize(skill) + info.SystemPromptTemplate);
            }
            _logger.LogInformation("Required skills synced: {Count}.", response.Skills.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Required skill sync failed; keeping the skill files on disk.");
        }
    }
}
