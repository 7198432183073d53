namespace Elvitia.Srv.Data.Sqlite;

/// <summary>Stores secrets as given; the default when no key is configured.</summary>
public sealed class NullSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] protectedData) => protectedData;
}
