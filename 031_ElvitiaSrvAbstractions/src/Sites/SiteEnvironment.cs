namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Edits and redaction of a managed app's process environment. Values are write-only from the
/// outside: reads carry the names with blank values.
/// </summary>
public static class SiteEnvironment
{
    /// <summary>Throws <see cref="ArgumentException"/> unless <paramref name="name"/> is a portable variable name ([A-Za-z_][A-Za-z0-9_]*).</summary>
    public static void RequireName(string? name)
    {
        if (string.IsNullOrEmpty(name) || char.IsAsciiDigit(name[0])
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            throw new ArgumentException(
                $"'{name}' is not a valid environment variable name: use letters, digits and '_', not starting with a digit.",
                nameof(name));
        }
    }

    /// <summary>The workload with <paramref name="name"/> set to <paramref name="value"/>.</summary>
    public static ManagedAppWorkload Set(ManagedAppWorkload app, string name, string value)
    {
        RequireName(name);
        var environment = new Dictionary<string, string>(app.Environment ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
            [name] = value,
        };
        return app with { Environment = environment };
    }

    /// <summary>The workload without <paramref name="name"/>; a missing name changes nothing.</summary>
    public static ManagedAppWorkload Unset(ManagedAppWorkload app, string name)
    {
        var environment = new Dictionary<string, string>(app.Environment ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        environment.Remove(name);
        return app with { Environment = environment };
    }

    /// <summary>The site with every managed-app environment value blanked; names stay.</summary>
    public static Site Redact(Site site)
    {
        if (site.Workload is not ManagedAppWorkload { Environment.Count: > 0 } app)
        {
            return site;
        }

        var blanked = app.Environment.ToDictionary(pair => pair.Key, _ => string.Empty, StringComparer.Ordinal);
        return site with { Workload = app with { Environment = blanked } };
    }
}
