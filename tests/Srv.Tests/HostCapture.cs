using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;

namespace Srv.Tests;

/// <summary>Test support: loopback ports, and the hosts of programs started in-process through their own Main (Control/, Host/).</summary>
internal static class HostCapture
{
    /// <summary>Hands <paramref name="built"/> the first host built while subscribed that <paramref name="matches"/>.</summary>
    public static IDisposable OnHostBuilt(Func<IHost, bool> matches, TaskCompletionSource<IHost> built) =>
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name == "Microsoft.Extensions.Hosting")
                listener.Subscribe(new Observer<KeyValuePair<string, object?>>(e =>
                {
                    // Other tests build hosts too: take the one the caller asks for.
                    if (e.Key == "HostBuilt" && e.Value is IHost h && matches(h))
                        built.TrySetResult(h);
                }));
        }));

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
