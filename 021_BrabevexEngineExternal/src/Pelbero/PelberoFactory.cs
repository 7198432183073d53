namespace Brabevex.Engine.External.Pelbero;

/// <summary>
/// Constructs the right <see cref="IPelberoClient"/> for the host shape.
///
/// <para><b>Decision logic:</b></para>
/// <list type="number">
///   <item><description>If <paramref name="preferRemote"/> is true → remote.</description></item>
///   <item><description>Else → local.</description></item>
/// </list>
/// </summary>
public static class PelberoFactory
{
    /// <summary>
    /// Pick the right client for this host. <paramref name="remoteOptions"/> is used if
    /// remote is chosen. <paramref name="needsScriptExecution"/> enables script execution
    /// on the local client.
    /// </summary>
    public static IPelberoClient Create(
        PelberoRemoteOptions remoteOptions,
        bool needsScriptExecution = false,
        bool preferRemote = false)
    {
        // remoteOptions is required even when the local client is chosen.
        ArgumentNullException.ThrowIfNull(remoteOptions);

        if (preferRemote)
        {
            return new PelberoRemote(remoteOptions);
        }

        // ExecuteScripts is set only on the local client; the remote path ignores
        // needsScriptExecution.
        return new PelberoLocal { ExecuteScripts = needsScriptExecution };
    }
}
