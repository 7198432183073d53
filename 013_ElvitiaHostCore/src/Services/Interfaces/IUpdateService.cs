namespace Elvitia.Host.Core.Services.Interfaces;

/// <summary>Checks for and applies host updates.</summary>
public interface IUpdateService
{
    Task<bool> CheckAndApplyUpdateAsync(string channel, bool isService);
}
