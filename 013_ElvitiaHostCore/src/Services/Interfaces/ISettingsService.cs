using Elvitia.Protos.V1;

namespace Elvitia.Host.Core.Services.Interfaces;

/// <summary>The host's settings file.</summary>
public interface ISettingsService
{
    /// <summary>
    /// The setter replaces the whole object, and SaveAsync writes whatever object is held at that
    /// moment.
    /// </summary>
    Settings Settings { get; set; }
    Task LoadAsync();
    Task SaveAsync();
    string GetRootFolder();
}
