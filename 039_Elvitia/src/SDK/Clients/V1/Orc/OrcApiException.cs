using Grpc.Core;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>An Orc call that failed, with the status the Orc answered.</summary>
public class OrcApiException : Exception
{
    public OrcApiException(StatusCode serviceStatusCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ServiceStatusCode = serviceStatusCode;
    }

    public StatusCode ServiceStatusCode { get; }
}
