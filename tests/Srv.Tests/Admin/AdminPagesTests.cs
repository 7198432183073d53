using System.Reflection;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Layout;
using Elvitia.Srv.Admin.Components.Pages;
using Elvitia.Srv.Admin.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Srv.Tests.Admin;

/// <summary>Pages rendered to HTML in-process (the framework's HtmlRenderer), against a scripted gateway.</summary>
public sealed class AdminPagesTests
{
    public class Gateway : DispatchProxy
    {
        public readonly Dictionary<string, Func<object?[], object?>> On = new();
        public readonly List<string> Calls = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add(method!.Name + "(" + string.Join(",", args ?? []) + ")");
            return On.TryGetValue(method.Name, out var answer) ? answer(args ?? []) : throw new NotSupportedException(method.Name);
        }
    }

    private sealed class Nav : NavigationManager
    {
        public string? To;
        /// <summary>
        /// The current address is /sites; the sign-in redirect below carries it as its return path.
        /// </summary>
        public Nav() => Initialize("http://127.0.0.1/", "http://127.0.0.1/sites");
        protected override void NavigateToCore(string uri, NavigationOptions options) => To = uri;
    }

    private readonly IAdminGateway _gateway = DispatchProxy.Create<IAdminGateway, Gateway>();
    private readonly Nav _nav = new();
    /// <summary>
    /// The created proxy is a Gateway instance; the cast through object reaches its script.
    /// </summary>
    private Gateway Script => (Gateway)(object)_gateway;

    private async Task<string> RenderAsync<T>(IDictionary<string, object?>? parameters = null) where T : IComponent
    {
        var services = new ServiceCollection().AddSingleton(_gateway).AddSingleton<NavigationManager>(_nav).BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        // Components must render on the renderer's dispatcher.
        return await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<T>(ParameterView.FromDictionary(parameters ?? new Dictionary<string, object?>()))).ToHtmlString());
    }

    [Fact]
    public async Task Dashboard_ShowsClusterWideTrafficAndCounts()
    {
        Script.On["ListSitesAsync"] = _ => Task.FromResult<IReadOnlyList<Site>>([
            new Site { Id = "s1", Name = "Blog", Slug = "blog", DesiredState = SiteState.Running, Workload = new ProxyWorkload { Upstreams = ["http://127.0.0.1:9"] } }]);
        Script.On["ListNodesAsync"] = _ => Task.FromResult<IReadOnlyList<NodeDescriptor>>([
            new NodeDescriptor { Id = "n1", Name = "edge", Endpoint = new Uri("http://127.0.0.1:7480"), Health = NodeHealth.Ready }]);
        Script.On["AnalyticsAsync"] = _ => Task.FromResult(new AnalyticsResponse { Summary = new AnalyticsRollup { Requests = 12_345, P95Micros = 1_500 } });

        var html = await RenderAsync<Dashboard>();

        // 12,345 requests show as "12.3k", and a P95 of 1,500 microseconds shows as "1.5 ms".
        Assert.Contains("12.3k", html);
        Assert.Contains("1.5 ms", html);
        // Arguments are comma-joined, so this is an empty first argument followed by Hour and 24.
        Assert.Contains(Script.Calls, c => c.StartsWith("AnalyticsAsync(,Hour,24", StringComparison.Ordinal));
    }

    [Fact]
    public async Task MainLayout_SendsToSignInWhenWhoAmIFails_AndShowsThePageOtherwise()
    {
        var body = new Dictionary<string, object?> { ["Body"] = (RenderFragment)(b => b.AddContent(0, "page body")) };
        Script.On["WhoAmIAsync"] = _ => Task.FromException<Principal?>(new HttpRequestException("refused"));
        // A property reaches the proxy as its get_ method, so a getter is scripted under that
        // name.
        Script.On["get_SupportsBrowserSignIn"] = _ => true;

        Assert.DoesNotContain("page body", await RenderAsync<MainLayout>(body));
        Assert.Equal("signin?return=%2Fsites", _nav.To);

        Script.On["WhoAmIAsync"] = _ => Task.FromResult<Principal?>(new Principal { Id = "u", Kind = PrincipalKind.User, DisplayName = "Ada" });
        var html = await RenderAsync<MainLayout>(body);
        Assert.Contains("page body", html);
        Assert.Contains("Ada", html);
    }
}
