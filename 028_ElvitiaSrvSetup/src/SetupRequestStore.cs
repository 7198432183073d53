namespace Elvitia.Srv.Setup;

/// <summary>
/// Hands a request to the elevated copy of this program: written to a temp file that only it reads,
/// one <c>Name=value</c> line per property.
/// </summary>
internal static class SetupRequestStore
{
    private static readonly System.Reflection.PropertyInfo[] Properties = typeof(SetupRequest).GetProperties();

    public static string Write(SetupRequest request)
    {
        var path = Path.Combine(Path.GetTempPath(), $"elvitia-srv-setup-{Guid.NewGuid():n}.txt");
        File.WriteAllLines(path, Properties.Select(p => p.Name + "=" + Convert.ToString(p.GetValue(request)).Replace("\r", "").Replace("\n", "")));
        return path;
    }

    public static SetupRequest Read(string path)
    {
        var request = new SetupRequest();
        foreach (var line in File.ReadAllLines(path))
        {
            var eq = line.IndexOf('=');
            var property = eq > 0 ? Properties.FirstOrDefault(p => p.Name == line.Substring(0, eq)) : null;
            if (property is null) continue;
            var value = line.Substring(eq + 1);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(request, type.IsEnum ? Enum.Parse(type, value) : type == typeof(bool) ? bool.Parse(value) : value);
        }
        // The file carries tokens; it is read once.
        File.Delete(path);
        return request;
    }
}
