/*
 * Holds the policy document in memory, backed by a JSON file. The file is loaded at construction,
 * reloaded when a watcher sees policy.json change, and written through a temporary file that is
 * then moved into place. Readers get a deep copy made by a JSON round trip, so changes to a
 * returned document reach the store only through Save. A lock guards the held document, Changed
 * fires after every reload or save, and documents read from disk are upgraded by Migrate.
 */
using System.Text.Json;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Config;

namespace Zaltaria.Core.Policy;

public sealed class PolicyStore : IPolicyStore, IDisposable
{
    /// <summary>
    /// Names are camelCase and read case-insensitively, nulls are left out on write, and enums are
    /// camelCase strings. Clone uses the same options, so a round trip keeps what a save would
    /// keep.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly ZaltariaPaths _paths;
    private readonly FileSystemWatcher? _watcher;
    private PolicyDocument _current;
    private bool _disposed;
    private readonly object _gate = new();

    public PolicyStore(ZaltariaPaths paths, bool enableWatcher = true)
    {
        _paths = paths;
        // A missing file or malformed JSON gives an empty default instead of failing construction.
        // Other I/O errors still propagate.
        _current = LoadFromDiskOrCreateEmpty();

        if (enableWatcher)
        {
            Directory.CreateDirectory(_paths.ConfigDir);
            // Only this exact file name is watched. Renamed is handled so that a file moved into
            // place under this name, as Save does, is also picked up.
            _watcher = new FileSystemWatcher(_paths.ConfigDir, "policy.json")
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileChanged;
            _watcher.Renamed += OnFileChanged;
        }
    }

    public PolicyDocument Current
    {
        get
        {
            // Every read serializes and deserializes the whole document, so callers that read per
            // request, like the policy engine, pay that cost each time.
            lock (_gate)
                return Clone(_current);
        }
    }

    public event EventHandler? Changed;

    public PolicyDocument Reload()
    {
        lock (_gate)
        {
            _current = LoadFromDiskOrCreateEmpty();
            var snapshot = Clone(_current);
            // Handlers run while the lock is held. A handler on the same thread can still read
            // Current because the lock is reentrant, but a slow handler delays readers on other
            // threads.
            Changed?.Invoke(this, EventArgs.Empty);
            return snapshot;
        }
    }

    public void Save(PolicyDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // This changes the caller's own document: the timestamp is reset, and a schema version of
        // zero or less becomes 1.
        document.UpdatedAtUtc = DateTimeOffset.UtcNow;
        document.SchemaVersion = document.SchemaVersion <= 0 ? 1 : document.SchemaVersion;

        Directory.CreateDirectory(_paths.ConfigDir);
        var json = JsonSerializer.Serialize(document, JsonOptions);
        // The file at the final path is replaced in one move instead of being rewritten in place.
        var tmp = _paths.PolicyPath + ".tmp";
        lock (_gate)
        {
            File.WriteAllText(tmp, json);
            File.Move(tmp, _paths.PolicyPath, overwrite: true);
            // The store keeps its own copy, so later edits by the caller to the document they
            // passed in do not reach it.
            _current = Clone(document);
        }

        // Unlike Reload, this fires after the lock is released.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Repeated Dispose calls are ignored. Handlers are detached before the watcher is
        // disposed.
        if (_disposed)
            return;
        _disposed = true;
        if (_watcher is not null)
        {
            _watcher.Changed -= OnFileChanged;
            _watcher.Created -= OnFileChanged;
            _watcher.Renamed -= OnFileChanged;
            _watcher.Dispose();
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // The short pause gives the writer time to finish. Any failure is swallowed and the
            // previous document stays current, because _current is assigned only after a
            // successful load.
            Thread.Sleep(50);
            Reload();
        }
        catch
        {
            // Ignore transient partial writes.
        }
    }

    private PolicyDocument LoadFromDiskOrCreateEmpty()
    {
        if (!File.Exists(_paths.PolicyPath))
            return CreateEmpty();

        try
        {
            var json = File.ReadAllText(_paths.PolicyPath);
            // A file containing the JSON literal null deserializes to null and falls back to the
            // empty default.
            var doc = JsonSerializer.Deserialize<PolicyDocument>(json, JsonOptions) ?? CreateEmpty();
            return Migrate(doc);
        }
        catch (JsonException)
        {
            return CreateEmpty();
        }
    }

    /// <summary>Upgrade policy document shape when newer Zaltaria adds fields.</summary>
    public static PolicyDocument Migrate(PolicyDocument doc)
    {
        // The steps are chained, so an old document passes through each one. For example, version
        // 1 gets a paused remote section, an enabled file share and an empty area list, and ends
        // at 5. Step 2 sets Paused even on an existing section, while a document already at 5 is
        // returned unchanged.
        if (doc.SchemaVersion < 2)
        {
            doc.DesktopRemote ??= new DesktopRemoteSettings();
            doc.DesktopRemote.Paused = true;
            doc.SchemaVersion = 2;
        }

        if (doc.SchemaVersion < 3)
        {
            doc.FileShare ??= new FileShareSettings { Enabled = true };
            doc.FileAreas ??= [];
            doc.SchemaVersion = 3;
        }

        if (doc.SchemaVersion < 4)
        {
            doc.DesktopRemote ??= new DesktopRemoteSettings();
            doc.SchemaVersion = 4;
        }

        if (doc.SchemaVersion < 5)
        {
            doc.DesktopRemote ??= new DesktopRemoteSettings();
            doc.SchemaVersion = 5;
        }

        return doc;
    }

    /// <summary>
    /// A new policy starts at the current schema version, with remote control enabled but paused,
    /// file sharing on, and no agents or apps.
    /// </summary>
    public static PolicyDocument CreateEmpty() => new()
    {
        SchemaVersion = 5,
        UpdatedAtUtc = DateTimeOffset.UtcNow,
        Settings = new PolicySettings(),
        Agents = [],
        Apps = [],
        DesktopRemote = new DesktopRemoteSettings { Enabled = true, Paused = true },
        FileShare = new FileShareSettings { Enabled = true },
        FileAreas = []
    };

    private static PolicyDocument Clone(PolicyDocument source)
    {
        var json = JsonSerializer.Serialize(source, JsonOptions);
        // The null-forgiving operator relies on serializing a non-null document never producing
        // the literal null.
        return JsonSerializer.Deserialize<PolicyDocument>(json, JsonOptions)!;
    }
}
