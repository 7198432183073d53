namespace Elvitia.Host.Console.RPCServices
{
    /// <summary>
    /// The host's inference endpoint. No gRPC service definition for direct inference calls
    /// exists and nothing calls one: inference reaches the host as Orc commands
    /// (InferenceRequestCommandHandler), so this service binds no methods.
    /// </summary>
    public class InferenceRPC
    {
    }
}
