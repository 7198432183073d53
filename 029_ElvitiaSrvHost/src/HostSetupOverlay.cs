using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Host;

/// <summary>
/// <c>&lt;state&gt;/setup.json</c> (a <see cref="HostSetup"/>) is the lowest layer: each value it holds
/// fills only an option still at its default, so anything given on the command line or in the
/// environment wins.
/// </summary>
public static class HostSetupOverlay
{
    public const string FileName = "setup.json";

    /// <returns>True when a setup file was read and applied.</returns>
    public static bool TryApply(SrvOptions options)
    {
        // setup.json is looked up inside the state directory, so that directory must already be
        // settled.
        var path = Path.Combine(options.StateDirectory, FileName);
        HostSetup? setup;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            setup = JsonSerializer.Deserialize(File.ReadAllText(path), SrvJsonContext.Default.HostSetup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file is not fatal: srvd starts on its other settings.
            Console.Error.WriteLine($"srvd: ignoring {path}: {ex.Message}");
            return false;
        }
        if (setup is null)
        {
            return false;
        }

        // An option equal to its default counts as unset, so a value given explicitly that equals
        // the default is still replaced from the file.
        var defaults = new SrvOptions();
        // An unknown role name in the file leaves the role unchanged.
        if (options.Role == defaults.Role && Enum.TryParse<NodeRole>(setup.Role, ignoreCase: true, out var role))
        {
            options.Role = role;
        }
        if (options.Name == defaults.Name && setup.Name.Length > 0)
        {
            options.Name = setup.Name;
        }
        // Endpoints count as unset only when null; a URL in the file that does not parse is
        // ignored.
        if (options.AdvertisedEndpoint is null && Uri.TryCreate(setup.AdvertiseUrl, UriKind.Absolute, out var advertise))
        {
            options.AdvertisedEndpoint = advertise;
        }
        if (options.LeadEndpoint is null && Uri.TryCreate(setup.LeadUrl, UriKind.Absolute, out var lead))
        {
            options.LeadEndpoint = lead;
        }
        if (options.ControlPlaneEndpoint is null && Uri.TryCreate(setup.ControlPlaneUrl, UriKind.Absolute, out var control))
        {
            options.ControlPlaneEndpoint = control;
        }
        if (options.HttpPort == defaults.HttpPort) options.HttpPort = setup.HttpPort;
        if (options.HttpsPort == defaults.HttpsPort) options.HttpsPort = setup.HttpsPort;
        if (options.ControlPort == defaults.ControlPort) options.ControlPort = setup.ControlPort;
        if (options.NodePort == defaults.NodePort) options.NodePort = setup.NodePort;
        return true;
    }
}
