using Elvitia.Srv.Sdk;

namespace Elvitia.Srv.Cli;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await CliApp.RunAsync(args);
        }
        catch (CliUsageException e)
        {
            CliFormat.Error(e.Message);
            return 2;
        }
        catch (Exception e) when (e is SrvApiException or HttpRequestException)
        {
            // Declined by the server or unavailable.
            CliFormat.Error(e.Message);
            return 1;
        }
    }
}
