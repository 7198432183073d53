using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zaltaria.Host;

/// <summary>
/// The agent playbook: a markdown page an agent reads before it uses the MCP tools, served at
/// <see cref="Route" /> from <c>wwwroot/zaltaria-skill.md</c>.
/// </summary>
public static class AgentSkill
{
    public const string Route = "/skill.md";
    private const string FileName = "zaltaria-skill.md";

    public static string UrlFor(string listenUrl) => listenUrl.TrimEnd('/') + Route;

    public static void Map(WebApplication app)
    {
        app.MapGet(Route, () =>
        {
            foreach (var root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                var path = Path.Combine(root, "wwwroot", FileName);
                if (File.Exists(path))
                {
                    return Results.Text(File.ReadAllText(path), "text/markdown; charset=utf-8");
                }
            }
            return Results.NotFound();
        });
    }
}
