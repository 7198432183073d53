using System.Diagnostics;

namespace Srv.Tests.Setup;

/// <summary>
/// The setup program (net48 Windows Forms) under Mono and Xvfb: its window runs a solo install into a
/// temp directory, and <c>--uninstall</c> removes it again. Windows services go to the service-manager stand-in.
/// </summary>
public class SetupProgramTests
{
    [Fact]
    public async Task SoloInstall_FromTheWindow_ThenUninstall()
    {
        var root = Directory.CreateTempSubdirectory("setup").FullName;
        var package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
        foreach (var file in Directory.GetFiles(BuildOutput()))
            File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(package, "srvd"), "srvd payload");
        var install = Path.Combine(root, "install");
        var state = Path.Combine(root, "state");
        var request = Path.Combine(root, "request.txt");
        File.WriteAllLines(request, [
            "Role=Solo", "InstallControl=False", "InstallCli=False", "StartService=True",
            $"InstallDirectory={install}", $"StateDirectory={state}", "ControlPlane=http://127.0.0.1:7001"]);
        var scm = Path.Combine(root, "scm");

        using (var window = Start(scm, "xvfb-run", "-a", "mono", Path.Combine(package, "Elvitia.Srv.Setup.exe"), "--apply", request))
        {
            var table = Path.Combine(scm, "services.tsv");
            for (var i = 0; i < 240 && !(File.Exists(table) && File.ReadAllText(table).Contains("running")); i++)
                await Task.Delay(250);
            window.Kill(entireProcessTree: true);
        }

        Assert.Equal("srvd payload", File.ReadAllText(Path.Combine(install, "srvd")));
        Assert.True(File.Exists(Path.Combine(state, "join-token")));
        var service = File.ReadAllText(Path.Combine(scm, "services.tsv"));
        Assert.Contains("srvd\trunning", service);
        Assert.Contains("--role solo", service);

        using var uninstall = Start(scm, "mono", Path.Combine(package, "Elvitia.Srv.Setup.exe"), "--uninstall");
        await uninstall.WaitForExitAsync();
        Assert.Equal(0, uninstall.ExitCode);
        Assert.False(Directory.Exists(install));
        Assert.True(Directory.Exists(state));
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
