/*
 * Groups one store per data area behind a single disposable object, with InitializeAsync as its
 * own asynchronous step apart from construction.
 */
namespace Elvitia.Srv.Data;

public interface ISrvStore : IAsyncDisposable
{
    ISiteStore Sites { get; }
    INodeStore Nodes { get; }
    IAccessStore Access { get; }
    ICertificateStore Certificates { get; }
    IDomainStore Domains { get; }
    IBundleStore Bundles { get; }
    IAnalyticsStore Analytics { get; }
    IAuditStore Audit { get; }
    ILogStore Logs { get; }
    IClusterStore Cluster { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
