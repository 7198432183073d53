/*
 * Creates ISrvStore instances and reports the provider name through Provider.
 */
namespace Elvitia.Srv.Data;

public interface ISrvStoreFactory
{
    string Provider { get; }
    ISrvStore Create();
}
