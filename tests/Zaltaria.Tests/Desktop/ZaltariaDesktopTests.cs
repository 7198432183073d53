using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop;

namespace Zaltaria.Tests.Desktop;

public class ZaltariaDesktopTests
{
    [Fact]
    public async Task PosixLauncher_StartsExecutable()
    {
        // Runs only on Linux; elsewhere it returns early and passes.
        if (!OperatingSystem.IsLinux()) return;
        var launched = await new PosixAppLauncher().LaunchAsync(new AppLaunchTarget("/bin/true"));
        Assert.True(launched.Pid > 0);
        // A target with an empty path and only a bundle id is refused by the POSIX launcher.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new PosixAppLauncher().LaunchAsync(new AppLaunchTarget("", BundleId: "x.y")));
    }

    [Fact]
    public async Task UnsupportedController_ListsNothingAndRefusesActions()
    {
        var c = new UnsupportedDesktopController("linux");
        Assert.Empty(await c.ListWindowsAsync());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => c.FocusAsync(new OsWindowHandle("linux", "1")));
        Assert.StartsWith("platform_unsupported", ex.Message);
    }
}
