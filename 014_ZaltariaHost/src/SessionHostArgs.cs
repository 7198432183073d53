/*
 * Holds two command-line switch strings, --host and --service, as constants.
 */
namespace Zaltaria.Host;

internal static class SessionHostArgs
{
    public const string Host = "--host";
    public const string Service = "--service";
}
