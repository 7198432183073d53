namespace Elvitia.Srv.Data.Sqlite;

/// <summary>Seals the store's sensitive fields (private keys, provider secrets) before they are written.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
