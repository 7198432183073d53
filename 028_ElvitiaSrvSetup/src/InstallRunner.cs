using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using Stubs.WindowsServices;

namespace Elvitia.Srv.Setup;

internal sealed class InstallResult
{
    public InstallResult(bool succeeded, string log) { Succeeded = succeeded; Log = log; }
    public bool Succeeded { get; }
    public string Log { get; }
}

/// <summary>
/// Carries out a <see cref="SetupRequest"/>: copies the packaged programs into the install directory,
/// creates the state directories, registers and starts the services.
/// </summary>
internal static class InstallRunner
{
    /// <summary>The lead's cluster join token, kept in its state directory.</summary>
    internal const string JoinTokenFileName = "join-token";
    /// <summary>The token the lead uses with a control plane on the same machine, kept in the control state directory
    /// under the name the control plane reads and adopts it from.</summary>
    internal const string ControlTokenFileName = "data-plane.token";

    [DataContract]
    internal sealed class EnrollmentNotice
    {
        [DataMember(Name = "enrollmentId")] public string? EnrollmentId { get; set; }
        [DataMember(Name = "adminUrl")] public string? AdminUrl { get; set; }
    }

    public static bool IsElevated()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return Environment.UserName == "root";
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Fills the secrets this machine owns: a lead keeps the join token it already has (else gets a new
    /// one), and a lead beside its own control plane shares a control token with it.
    /// </summary>
    public static void TryFillInternalSecrets(SetupRequest request)
    {
        if (request.Role is not (SetupRole.Lead or SetupRole.Solo)) return;
        if (string.IsNullOrWhiteSpace(request.JoinToken))
            request.JoinToken = ReadSecret(request.StateDirectory, JoinTokenFileName) ?? NewSecret();
        if (request.InstallControl && string.IsNullOrWhiteSpace(request.ControlToken))
            request.ControlToken = ReadSecret(request.ControlStateDirectory, ControlTokenFileName) ?? NewSecret();
    }

    public static InstallResult Run(SetupRequest request)
    {
        var log = new StringWriter();
        try
        {
            var problem = SetupPlan.Validate(request);
            if (problem is not null)
            {
                log.WriteLine(problem);
                return new InstallResult(false, log.ToString());
            }
            TryFillInternalSecrets(request);

            log.WriteLine($"Install directory: {request.InstallDirectory}");
            Directory.CreateDirectory(request.InstallDirectory);

            if (request.InstallControl)
            {
                var control = CopyPayload(PayloadLocator.FindControl(), "srvd-control", request.ControlInstallDirectory, log);
                Directory.CreateDirectory(request.ControlStateDirectory);
                log.WriteLine($"Control state: {request.ControlStateDirectory}");
                WriteSecret(request.ControlStateDirectory, ControlTokenFileName, request.ControlToken);
                ServiceControlManager.Create("srvd-control", control,
                    Args("--urls", request.ControlListenUrl, "--state", request.ControlStateDirectory), log);
            }

            if (request.Role != SetupRole.None)
            {
                var srvd = CopyPayload(PayloadLocator.FindSrvd(), "srvd", request.InstallDirectory, log);
                Directory.CreateDirectory(request.StateDirectory);
                log.WriteLine($"State: {request.StateDirectory}");
                if (request.Role is SetupRole.Lead or SetupRole.Solo)
                    WriteSecret(request.StateDirectory, JoinTokenFileName, request.JoinToken);
                var controlPlane = request.InstallControl ? BrowseableControlUrl(request.ControlListenUrl) : request.ControlPlane;
                ServiceControlManager.Create("srvd", srvd, Args(
                    "--role", request.Role.ToString().ToLowerInvariant(),
                    "--state", request.StateDirectory,
                    "--control-plane", request.Role == SetupRole.Node ? null : controlPlane,
                    "--control-token", request.Role == SetupRole.Node ? null : request.ControlToken,
                    "--lead", request.Role == SetupRole.Node ? request.LeadEndpoint : null,
                    "--join-token", request.Role == SetupRole.Node ? request.JoinToken : null,
                    "--advertise", request.Advertise,
                    "--name", request.Name), log);
            }

            if (request.InstallCli)
            {
                var cliDir = Path.Combine(request.InstallDirectory, "cli");
                CopyPayload(PayloadLocator.FindSrv(), "srv", cliDir, log);
                ServiceControlManager.AddToUserPath(cliDir, log);
            }

            if (request.StartService)
            {
                if (request.InstallControl) ServiceControlManager.Start("srvd-control", log);
                if (request.Role != SetupRole.None) ServiceControlManager.Start("srvd", log);
            }
            log.WriteLine("Done.");
            return new InstallResult(true, log.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.WriteLine($"Failed: {ex.Message}");
            return new InstallResult(false, log.ToString());
        }
    }

    public static string ServiceState(string name) => ServiceControlManager.Query(name);

    /// <summary>Waits for the node service to write its enrollment notice; null when none arrives in time.</summary>
    public static EnrollmentNotice? WaitForEnrollmentNotice(string stateDirectory, TimeSpan timeout)
    {
        var path = Path.Combine(stateDirectory, "enrollment.json");
        var deadline = DateTime.UtcNow + timeout;
        do
        {
            try
            {
                if (File.Exists(path))
                {
                    using var stream = File.OpenRead(path);
                    if (new DataContractJsonSerializer(typeof(EnrollmentNotice)).ReadObject(stream) is EnrollmentNotice { AdminUrl.Length: > 0 } notice)
                        return notice;
                }
            }
            catch (Exception ex) when (ex is IOException or SerializationException) { }
            Thread.Sleep(500);
        } while (DateTime.UtcNow < deadline);
        return null;
    }

    private static string CopyPayload(string? source, string name, string directory, TextWriter log)
    {
        if (source is null) throw new InvalidOperationException($"{name} is not in this package.");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileName(source));
        File.Copy(source, target, overwrite: true);
        log.WriteLine($"Copied {name} to {target}");
        return target;
    }

    private static string Args(params string?[] pairs)
    {
        var parts = new List<string>();
        for (var i = 0; i + 1 < pairs.Length; i += 2)
            if (!string.IsNullOrWhiteSpace(pairs[i + 1]))
                parts.Add(pairs[i] + " " + Elevation.QuoteArg(pairs[i + 1]!.Trim()));
        return string.Join(" ", parts);
    }

    private static string BrowseableControlUrl(string listenUrl)
    {
        var uri = new Uri(listenUrl.Trim());
        return uri.Host is "0.0.0.0" or "+" or "*" ? new UriBuilder(uri) { Host = "127.0.0.1" }.Uri.ToString().TrimEnd('/') : listenUrl.Trim();
    }

    private static string? ReadSecret(string directory, string file)
    {
        var path = string.IsNullOrWhiteSpace(directory) ? null : Path.Combine(directory, file);
        return path is not null && File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    private static void WriteSecret(string directory, string file, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) File.WriteAllText(Path.Combine(directory, file), value);
    }

    private static string NewSecret()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
