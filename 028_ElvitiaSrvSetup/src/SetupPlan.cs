namespace Elvitia.Srv.Setup;

/// <summary>The rules a request must meet before anything is installed, and the role names the form shows.</summary>
internal static class SetupPlan
{
    public static string RoleLabel(SetupRole role) => role switch
    {
        SetupRole.Lead => "Lead — serves sites and holds the cluster",
        SetupRole.Node => "Node — joins an existing lead to carry web load",
        SetupRole.Solo => "Solo — one machine, no other nodes",
        _ => "None — no web host on this machine",
    };

    /// <summary>Null when the request can be installed, else the problem to show.</summary>
    public static string? Validate(SetupRequest request)
    {
        // A service means the web host (any role but None) or the control plane; the CLI alone
        // installs no service.
        var anyService = request.Role != SetupRole.None || request.InstallControl;
        if (!anyService && !request.InstallCli)
            return "Nothing to install: choose a role, the control plane or the CLI.";
        if (string.IsNullOrWhiteSpace(request.InstallDirectory))
            return "Choose an install directory.";
        // Only the web host needs StateDirectory; a control-plane-only install is checked against
        // ControlStateDirectory below.
        if (anyService && string.IsNullOrWhiteSpace(request.StateDirectory) && request.Role != SetupRole.None)
            return "Choose a state directory.";
        if (request.InstallControl)
        {
            if (!IsHttpUrl(request.ControlListenUrl))
                return "The control listen URL must be an http:// or https:// URL.";
            if (string.IsNullOrWhiteSpace(request.ControlStateDirectory))
                return "Choose a control state directory.";
        }
        // Lead and Solo need a control plane: either installed here or reached at ControlPlane.
        if (request.Role is SetupRole.Lead or SetupRole.Solo && !request.InstallControl && !IsHttpUrl(request.ControlPlane))
            return "A lead without a local control plane needs the control plane URL.";
        if (request.Role == SetupRole.Node)
        {
            if (!IsHttpUrl(request.LeadEndpoint))
                return "A node needs the lead address, e.g. http://lead-host:7443.";
            if (string.IsNullOrWhiteSpace(request.JoinToken))
                return "A node needs the cluster join token from the lead.";
            // Advertise is optional; only a non-blank value must be an http(s) URL.
            if (!string.IsNullOrWhiteSpace(request.Advertise) && !IsHttpUrl(request.Advertise))
                return "Advertise must be an http:// or https:// URL.";
        }
        return null;
    }

    /// <summary>
    /// Surrounding whitespace is ignored; null or relative input fails TryCreate and counts as not
    /// a URL.
    /// </summary>
    private static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
