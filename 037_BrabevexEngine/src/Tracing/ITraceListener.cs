namespace Brabevex.Engine.Tracing;

/// <summary>Subscriber for <see cref="Trace"/> entries.</summary>
public interface ITraceListener
{
    /// <summary>Called synchronously inside the <see cref="Trace.Entry"/> call. The
    /// listener should NOT throw — exceptions are caught by the host's bridge and
    /// re-logged via the platform job log.</summary>
    void OnTrace(TraceEntry entry);
}
