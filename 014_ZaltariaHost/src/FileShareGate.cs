using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Config;
using Zaltaria.Core.Files;
using Zaltaria.Core.Policy;

namespace Zaltaria.Host;

/// <summary>Operator switches for file sharing, kept in the policy's FileShare section.</summary>
public sealed class FileShareGate
{
    private readonly IPolicyStore _policy;
    private readonly ZaltariaPaths _paths;
    private readonly object _gate = new();

    public FileShareGate(IPolicyStore policy, ZaltariaPaths paths)
    {
        _policy = policy;
        _paths = paths;
    }

    /// <summary>
    /// Without a FileShare section, sharing counts as on and agent access as off.
    /// </summary>
    public bool IsEnabled => _policy.Current.FileShare?.Enabled ?? true;
    public bool AllowAgents => _policy.Current.FileShare?.AllowAgents ?? false;
    public string SharedFolder => FileAreaGuard.SharedRoot(_paths);

    public void SetEnabled(bool enabled) => Update(f => f.Enabled = enabled);

    public void SetAllowAgents(bool allow) => Update(f => f.AllowAgents = allow);

    /// <summary>
    /// Read, change and save run under one lock, so two switches flipped at once on this gate do
    /// not overwrite each other's change.
    /// </summary>
    private void Update(Action<FileShareSettings> change)
    {
        lock (_gate)
        {
            var doc = _policy.Current;
            doc.FileShare ??= new FileShareSettings();
            change(doc.FileShare);
            _policy.Save(doc);
        }
    }
}
