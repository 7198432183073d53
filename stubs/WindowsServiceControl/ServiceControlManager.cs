// STAND-IN for the Windows service control manager (what `sc.exe create/start/stop/delete/query`
// and the user PATH registry key do). Installing Windows services is a host action that can't happen
// here: each call logs the command a Windows host would run and keeps the service table in a local
// file (folder from ELVITIA_SCM_DIR, else the common application-data folder), so later queries and
// the uninstall see what was registered. Nothing is started.
namespace Stubs.WindowsServices;

public static class ServiceControlManager
{
    private static string TablePath
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("ELVITIA_SCM_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elvitia-scm-standin");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "services.tsv");
        }
    }

    /// <summary>Registered services: name → (state, binary path, arguments).</summary>
    private static Dictionary<string, string[]> Load() =>
        File.Exists(TablePath)
            ? File.ReadAllLines(TablePath).Select(l => l.Split('\t')).Where(f => f.Length == 4).ToDictionary(f => f[0], f => f.Skip(1).ToArray())
            : new Dictionary<string, string[]>();

    private static void Save(Dictionary<string, string[]> table) =>
        File.WriteAllLines(TablePath, table.Select(kv => kv.Key + "\t" + string.Join("\t", kv.Value)));

    public static void Create(string name, string binaryPath, string arguments, TextWriter log)
    {
        log.WriteLine($"sc.exe create {name} binPath= \"\\\"{binaryPath}\\\" {arguments}\" start= auto  (stand-in: recorded, not run)");
        var table = Load();
        table[name] = new[] { "stopped", binaryPath, arguments.Replace('\t', ' ') };
        Save(table);
    }

    public static void Start(string name, TextWriter log)
    {
        log.WriteLine($"sc.exe start {name}  (stand-in: recorded, not run)");
        var table = Load();
        if (!table.TryGetValue(name, out var row)) throw new InvalidOperationException($"The service {name} is not installed.");
        row[0] = "running";
        Save(table);
    }

    public static void Delete(string name, TextWriter log)
    {
        log.WriteLine($"sc.exe stop {name}; sc.exe delete {name}  (stand-in: recorded, not run)");
        var table = Load();
        table.Remove(name);
        Save(table);
    }

    /// <summary>"running", "stopped", or "not installed".</summary>
    public static string Query(string name) => Load().TryGetValue(name, out var row) ? row[0] : "not installed";

    /// <summary>The registered binary of a service, or null when it is not installed.</summary>
    public static string? BinaryPath(string name) => Load().TryGetValue(name, out var row) ? row[1] : null;

    public static void AddToUserPath(string directory, TextWriter log) =>
        log.WriteLine($"setx PATH \"%PATH%;{directory}\"  (stand-in: not run)");
}
