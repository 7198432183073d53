namespace Zaltaria.Host.Orc;

/// <summary>
/// Placeholder for the Orc host registration step. In this version pairing is written through
/// <see cref="NodeEnrollmentStore" /> (Remote/Settings pages) and the key is minted by
/// <see cref="HostOrcHeartbeat" />; nothing calls a member of this class.
/// </summary>
public sealed class HostOrcRegistrar
{
}
