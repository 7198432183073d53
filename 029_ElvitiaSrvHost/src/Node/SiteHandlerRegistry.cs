using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Node;

/// <summary>The registered handlers, in registration order, which is their precedence.</summary>
public sealed class SiteHandlerRegistry(IEnumerable<ISiteHandler> handlers)
{
    public IReadOnlyList<ISiteHandler> Handlers { get; } = handlers.ToList();

    /// <summary>The first handler that claims <paramref name="site"/>, or null when none does.</summary>
    public ISiteHandler? For(Site site)
    {
        foreach (var handler in Handlers)
        {
            if (handler.CanHandle(site))
            {
                return handler;
            }
        }
        return null;
    }
}
