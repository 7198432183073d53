namespace Elvitia.Host.Core.Services;

/// <summary>
/// Registered by both hosts for handing tool runs to other hosts; no caller in the code uses a
/// member of it yet.
/// </summary>
public class ToolDelegationService
{
}
