namespace Elvitia.SDK.Models.Skills;

/// <summary>The frontmatter of a skill file.</summary>
public class ElvitiaSkill
{
    /// <summary>
    /// Every field starts empty, so a key left out of the frontmatter reads as empty rather than
    /// null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public string IconUrl { get; set; } = string.Empty;
}
