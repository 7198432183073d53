namespace Elvitia.Srv.Setup;

internal static class Program
{
    /// <summary>
    /// No arguments: the setup window. <c>--apply FILE</c>: the window, running the request that the
    /// non-elevated copy wrote. <c>--uninstall</c>: the teardown, without a window.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--uninstall")
        {
            var result = ServiceTeardown.Run();
            Console.WriteLine(result.Log);
            return result.Succeeded ? 0 : 1;
        }
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(args.Length > 1 && args[0] == "--apply" ? SetupRequestStore.Read(args[1]) : null));
        return 0;
    }
}
