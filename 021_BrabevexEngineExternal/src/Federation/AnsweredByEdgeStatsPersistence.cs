/*
 * Saves answered-by edge statistics to one JSON file in a state directory and reads them back.
 * Every overload routes through an AnsweredByEdgeStatsStore. The graph and substrate overloads
 * copy their stats into a fresh store before saving, or load a fresh store and hand it over
 * afterwards. Only the store overloads touch disk, through AnsweredByEdgeStatsCodec, and they
 * swallow I/O, permission and format errors instead of throwing.
 */
using System.Text.Json;
using Brabevex.Engine.Reason.QaFrames;

namespace Brabevex.Engine.External.Federation;

/// <summary>
/// Disk persistence for <see cref="AnsweredByEdgeStatsStore"/> / <see cref="QaFrameSubstrate"/>
/// edge stats.
/// </summary>
public static class AnsweredByEdgeStatsPersistence
{
    public const string DefaultFileName = "answered-by-edges.json";

    public static string PathForStateDir(string stateDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);
        return Path.Combine(stateDir, DefaultFileName);
    }

    public static void TryLoad(QaFrameSubstrate? qaFrames, string? stateDir)
    {
        // A null or empty stateDir makes this a silent no-op. A whitespace-only stateDir such as "
        // " passes this check, and PathForStateDir then throws ArgumentException.
        if (qaFrames is null || string.IsNullOrEmpty(stateDir))
            return;
        Load(qaFrames, PathForStateDir(stateDir));
    }

    public static void TrySave(QaFrameSubstrate? qaFrames, string? stateDir)
    {
        if (qaFrames is null || string.IsNullOrEmpty(stateDir))
            return;
        Save(qaFrames, PathForStateDir(stateDir));
    }

    public static void Save(AnsweredByEdgeStatsStore store, string path)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            // For a bare file name such as "answered-by-edges.json" the directory part is empty,
            // so nothing is created and the file is written relative to the current directory.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var json = AnsweredByEdgeStatsCodec.Serialize(store.All);
            File.WriteAllBytes(path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    public static void Save(AnsweredByGraph graph, string path)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var store = new AnsweredByEdgeStatsStore();
        store.CaptureFrom(graph);
        Save(store, path);
    }

    public static void Save(QaFrameSubstrate substrate, string path)
    {
        ArgumentNullException.ThrowIfNull(substrate);
        var store = new AnsweredByEdgeStatsStore();
        substrate.PersistEdgeStatsTo(store);
        Save(store, path);
    }

    public static void Load(AnsweredByEdgeStatsStore store, string path)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(path);
        if (!File.Exists(path))
            return;
        try
        {
            var bytes = File.ReadAllBytes(path);
            var edges = AnsweredByEdgeStatsCodec.Deserialize(bytes);
            // Replace runs only after the whole file has decoded, so an unreadable or malformed
            // file leaves the store's previous contents untouched.
            store.Replace(edges);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException)
        {
        }
    }

    public static void Load(AnsweredByGraph graph, string path)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var store = new AnsweredByEdgeStatsStore();
        Load(store, path);
        // ApplyTo with replace: true still runs when the file was missing or unreadable, using
        // whatever the fresh store holds.
        store.ApplyTo(graph, replace: true);
    }

    public static void Load(QaFrameSubstrate substrate, string path)
    {
        ArgumentNullException.ThrowIfNull(substrate);
        var store = new AnsweredByEdgeStatsStore();
        Load(store, path);
        substrate.LoadEdgeStatsFrom(store);
    }
}
