// Stand-in for the markdown editor's MAUI shell (017 MauiProgram.CreateMauiApp and MainPage's
// BlazorWebView, which need Windows and WebView2): an ASP.NET Core Blazor Server app on 127.0.0.1
// that registers what MauiProgram registers and renders the same root, Routes. The browser tab is
// the window; closing the main window stops the host.
using Elvitia.Markdown.Components;
using Elvitia.Markdown.Services;
using Elvitia.SDK.Extensions;
using Elvitia.SDK.Models;
using Microsoft.AspNetCore.Components.Authorization;

namespace Elvitia.Markdown.Host;

public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:5180";

    public static int Main(string[] args)
    {
        if (!WindowsSingleInstance.TryRegisterAsPrimary(args))
            return 0;

        var app = Build(args);
        WindowsSingleInstance.SetOpenHandler(path =>
        {
            app.Services.GetRequiredService<MarkdownDocumentService>().RequestOpenPathOrActivate(path);
            App.ActivateMainWindow();
        });
        App.CloseMainWindow = app.Lifetime.StopApplication;
        app.Run();
        return 0;
    }

    /// <summary>The host with MauiProgram's services; <c>--urls</c> overrides the address.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseStaticWebAssets();
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);

        builder.Services.AddElvitia(builder.Configuration["Elvitia:SecretKey"]);
        ElvitiaStaticSettings.LoadFromConfiguration(builder.Configuration);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddAuthorizationCore();
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddSingleton<AuthenticationStateProvider, MarkdownAuthenticationStateProvider>();

        var markdownOptions = new MarkdownAppOptions
        {
            OrcAppId = builder.Configuration["Elvitia:AppId"] ?? "YOUR_APP_ID",
            FenbeTixUrl = builder.Configuration["Elvitia:GitUrl"] ?? "https://git.example",
        };
        var auth = new ElvitiaAuthStore();
        if (auth.HasValidKey && !string.IsNullOrWhiteSpace(auth.ClientKey))
            ElvitiaStaticSettings.ClientKey = auth.ClientKey!;
        builder.Services.AddSingleton(markdownOptions);
        builder.Services.AddSingleton(auth);
        builder.Services.AddSingleton<OrcAuthService>();
        builder.Services.AddSingleton<IFenbeTixApi, FenbeTixSdkApi>();
        builder.Services.AddSingleton(sp => new FenbeTixDocsService(
            sp.GetRequiredService<IFenbeTixApi>(), () => sp.GetRequiredService<ElvitiaAuthStore>().HasValidKey));
        builder.Services.AddSingleton<RecentFilesStore>();
        builder.Services.AddSingleton<FavoriteFoldersStore>();
        builder.Services.AddSingleton<IFavoriteFolderRoots>(sp => sp.GetRequiredService<FavoriteFoldersStore>());
        builder.Services.AddSingleton<FolderTreeService>();
        builder.Services.AddSingleton<MarkdownLinkMapService>();
        builder.Services.AddSingleton<ThemeService>();
        builder.Services.AddSingleton<MarkdownDocumentService>();
        builder.Services.AddSingleton<ISpellSuggestService, SpellSuggestService>();
        builder.Services.AddSingleton<IAppUpdateService, WindowsVelopackUpdateService>();

        var app = builder.Build();
        app.Services.GetRequiredService<MarkdownDocumentService>().CaptureLaunchArgs(args);
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<HostPage>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(Routes).Assembly);
        return app;
    }
}
