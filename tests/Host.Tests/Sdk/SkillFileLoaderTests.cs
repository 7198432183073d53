using Elvitia.SDK.Models.Skills;
using Elvitia.SDK.Skills;

namespace Host.Tests.Sdk;

public class SkillFileLoaderTests
{
    [Fact]
    public void Serialized_skill_parses_back_with_its_version()
    {
        var skill = new ElvitiaSkill { Id = "7", Name = "Notes: \"quick\"", Version = "1.2.0", Tags = ["a", "b c"] };

        var (parsed, body) = SkillFileLoader.ParseFrontmatter(SkillFileLoader.Serialize(skill) + "Do the thing.\n");

        Assert.Equal("1.2.0", parsed!.Version);
        Assert.Equal(skill.Name, parsed.Name);
        Assert.Equal(skill.Tags, parsed.Tags);
        Assert.Equal("Do the thing.\n", body);
    }

    [Fact]
    public void Text_without_frontmatter_gives_no_skill()
    {
        var (parsed, body) = SkillFileLoader.ParseFrontmatter("# Just markdown\n---\n");

        Assert.Null(parsed);
        Assert.Equal("# Just markdown\n---\n", body);
    }
}
