using System.Text;
using System.Text.Json;
using Elvitia.SDK.Models.Skills;

namespace Elvitia.SDK.Skills;

/// <summary>
/// Reads and writes skill files: markdown with a YAML frontmatter block between two <c>---</c> lines.
/// Values are written as double-quoted strings and tags as a flow list, both valid YAML.
/// </summary>
public static class SkillFileLoader
{
    private const string Fence = "---";

    /// <summary>
    /// Splits a skill file into its frontmatter and body. Without a frontmatter block the skill is
    /// null and the body is the whole text.
    /// </summary>
    public static (ElvitiaSkill? Skill, string Body) ParseFrontmatter(string content)
    {
        var lines = content.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != Fence)
            return (null, content);

        var end = Array.FindIndex(lines, 1, l => l.Trim() == Fence);
        if (end < 0)
            return (null, content);

        var skill = new ElvitiaSkill();
        for (var i = 1; i < end; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon <= 0) continue;
            var key = lines[i][..colon].Trim();
            var raw = lines[i][(colon + 1)..].Trim();
            switch (key.ToLowerInvariant())
            {
                case "id": skill.Id = ReadString(raw); break;
                case "name": skill.Name = ReadString(raw); break;
                case "description": skill.Description = ReadString(raw); break;
                case "shortdescription": skill.ShortDescription = ReadString(raw); break;
                case "version": skill.Version = ReadString(raw); break;
                case "author": skill.Author = ReadString(raw); break;
                case "iconurl": skill.IconUrl = ReadString(raw); break;
                case "tags": skill.Tags = ReadList(raw); break;
            }
        }

        var body = string.Join('\n', lines.Skip(end + 1)).TrimStart('\n');
        return (skill, body);
    }

    /// <summary>The skill as a file: its frontmatter block, ready for a body to follow.</summary>
    public static string Serialize(ElvitiaSkill skill)
    {
        var sb = new StringBuilder();
        sb.Append(Fence).Append('\n');
        Write(sb, "id", skill.Id);
        Write(sb, "name", skill.Name);
        Write(sb, "description", skill.Description);
        Write(sb, "shortDescription", skill.ShortDescription);
        Write(sb, "version", skill.Version);
        Write(sb, "author", skill.Author);
        sb.Append("tags: ").Append(JsonSerializer.Serialize(skill.Tags)).Append('\n');
        Write(sb, "iconUrl", skill.IconUrl);
        sb.Append(Fence).Append('\n');
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, string key, string? value) =>
        sb.Append(key).Append(": ").Append(JsonSerializer.Serialize(value ?? string.Empty)).Append('\n');

    private static string ReadString(string raw) =>
        raw.StartsWith('"') ? JsonSerializer.Deserialize<string>(raw) ?? string.Empty : raw.Trim('\'');

    private static List<string> ReadList(string raw)
    {
        if (raw.StartsWith('[') && raw.EndsWith(']'))
        {
            try
            {
                return JsonSerializer.Deserialize<List<string>>(raw) ?? new();
            }
            catch (JsonException)
            {
                // A hand-written list with bare words: split it below.
            }
            raw = raw[1..^1];
        }

        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.Trim('"', '\''))
            .ToList();
    }
}
