namespace Elvitia.Srv.Setup;

internal enum SetupRole
{
    Lead,
    Node,
    Solo,
    None
}

/// <summary>What the form asks for: the role, what to install, where, and how to reach the cluster.</summary>
internal sealed class SetupRequest
{
    /// <summary>
    /// These defaults also apply to any property that SetupRequestStore.Read finds no line for.
    /// </summary>
    public SetupRole Role { get; set; } = SetupRole.Lead;
    public bool InstallCli { get; set; }
    public bool InstallControl { get; set; }
    public bool StartService { get; set; } = true;
    public string InstallDirectory { get; set; } = DefaultInstallDirectory();
    public string StateDirectory { get; set; } = "";
    public string ControlListenUrl { get; set; } = "";
    public string ControlStateDirectory { get; set; } = "";
    public string ControlInstallDirectory { get; set; } = "";
    public string? ControlPlane { get; set; }
    public string? ControlToken { get; set; }
    public string? LeadEndpoint { get; set; }
    public string? JoinToken { get; set; }
    public string? Advertise { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Falls back to /opt where GetFolderPath gives no Program Files path, giving /opt/ElvitiaSrv.
    /// </summary>
    public static string DefaultInstallDirectory()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(string.IsNullOrEmpty(programFiles) ? "/opt" : programFiles, "ElvitiaSrv");
    }
}
