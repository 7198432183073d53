/*
 * Declares a seam that resolves a secret reference to its string value.
 */
namespace Brabevex.Engine.External.Tools;

public interface IMcpSecretsProvider
{
    string TryGetSecret(string secretRef);
}
