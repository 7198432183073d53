namespace Zaltaria.Host.Tray;

/// <summary>Remembers that the operator chose Quit from the tray, as opposed to a crash or service stop.</summary>
internal static class UserQuit
{
    private static int _marked;

    public static bool IsMarked => Volatile.Read(ref _marked) != 0;

    public static void Mark() => Volatile.Write(ref _marked, 1);
}
