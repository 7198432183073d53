using System.Diagnostics;

namespace Srv.Tests.Setup;

/// <summary>
/// The setup program (net48 Windows Forms) under Mono and Xvfb: its window runs a solo install with the control
/// plane into a temp directory, <c>--uninstall</c> removes it again, and a node install takes the pasted join token.
/// Windows services go to the service-manager stand-in.
/// </summary>
public class SetupProgramTests
{
    [Fact]
    public async Task SoloWithControl_FromTheWindow_ThenUninstall_ThenNode()
    {
        var root = Directory.CreateTempSubdirectory("setup").FullName;
        var package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
        foreach (var file in Directory.GetFiles(BuildOutput()))
            File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(package, "srvd"), "srvd payload");
        File.WriteAllText(Path.Combine(package, "srvd-control"), "control payload");
        var install = Path.Combine(root, "install");
        var state = Path.Combine(root, "state");
        var controlState = Path.Combine(root, "control-state");
        var request = Path.Combine(root, "request.txt");
        var scm = Path.Combine(root, "scm");
        var table = Path.Combine(scm, "services.tsv");

        async Task InstallFromTheWindowAsync(params string[] lines)
        {
            File.WriteAllLines(request, [.. lines, "InstallCli=False", "StartService=True", $"InstallDirectory={install}"]);
            using var window = Start(scm, "xvfb-run", "-a", "mono", Path.Combine(package, "Elvitia.Srv.Setup.exe"), "--apply", request);
            for (var i = 0; i < 240 && !(File.Exists(table) && File.ReadAllText(table).Contains("srvd\trunning")); i++)
                await Task.Delay(250);
            window.Kill(entireProcessTree: true);
        }

        await InstallFromTheWindowAsync("Role=Solo", "InstallControl=True", $"StateDirectory={state}",
            "ControlListenUrl=http://127.0.0.1:7001", $"ControlStateDirectory={controlState}");
        Assert.Equal("srvd payload", File.ReadAllText(Path.Combine(install, "srvd")));
        var joinToken = File.ReadAllText(Path.Combine(state, "join-token"));
        var service = File.ReadAllText(table);
        Assert.Contains("srvd\trunning", service);
        Assert.Contains("--role solo", service);
        // The lead's control token sits in the file the control plane adopts on its first start.
        Assert.Contains("--control-token " + File.ReadAllText(Path.Combine(controlState, "data-plane.token")), service);

        using (var uninstall = Start(scm, "mono", Path.Combine(package, "Elvitia.Srv.Setup.exe"), "--uninstall"))
        {
            await uninstall.WaitForExitAsync();
            Assert.Equal(0, uninstall.ExitCode);
        }
        Assert.False(Directory.Exists(install));
        Assert.True(Directory.Exists(state));

        // The node registers with the join token pasted into its row.
        await InstallFromTheWindowAsync("Role=Node", "InstallControl=False", $"StateDirectory={Path.Combine(root, "node-state")}",
            "LeadEndpoint=http://127.0.0.1:7443", $"JoinToken={joinToken}");
        Assert.Contains($"--role node --state {Path.Combine(root, "node-state")} --lead http://127.0.0.1:7443 --join-token {joinToken}", File.ReadAllText(table));
    }

    private static Process Start(string scm, string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["ELVITIA_SCM_DIR"] = scm;
        psi.Environment["MONO_IOMAP"] = "all";
        return Process.Start(psi)!;
    }

    private static string BuildOutput()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Elvitia.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "028_ElvitiaSrvSetup", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48");
    }
}
