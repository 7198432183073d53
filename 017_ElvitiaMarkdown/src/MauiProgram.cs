/*
 * Builds the MAUI app and ends the process at once if this instance is not the primary one. It
 * loads appsettings first, because the Elvitia options, the static ElvitiaStaticSettings and the
 * service registrations all read that configuration. Services are registered as singletons. After
 * the app is built, the launch arguments go to MarkdownDocumentService, and paths sent later by
 * other instances are opened on the main thread.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Elvitia.Markdown.Services;
using Elvitia.SDK.Extensions;
using Elvitia.SDK.Models;

namespace Elvitia.Markdown;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// A second launch exits with code 0 before any services are built.
		if (!WindowsSingleInstance.TryRegisterAsPrimary(Environment.GetCommandLineArgs()))
		{
			Environment.Exit(0);
		}

		var builder = MauiApp.CreateBuilder();

		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
			});

		// Settings must be loaded before the configuration reads below, or every Elvitia key comes
		// back null and the defaults apply.
		LoadAppSettings(builder);

		// The key is read from configuration and is null when appsettings has no
		// Elvitia:SecretKey.
		builder.Services.AddElvitia(builder.Configuration["Elvitia:SecretKey"]);
		ConfigureOrcFromSettings(builder.Configuration);
		builder.Services.AddMauiBlazorWebView();
		builder.Services.AddAuthorizationCore();
		builder.Services.AddCascadingAuthenticationState();
		builder.Services.AddSingleton<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider, MarkdownAuthenticationStateProvider>();

		// Each missing configuration key falls back to the literal on its right.
		var markdownOptions = new MarkdownAppOptions
		{
			OrcAppId = builder.Configuration["Elvitia:AppId"] ?? "YOUR_APP_ID",
			FenbeTixUrl = builder.Configuration["Elvitia:GitUrl"] ?? "https://git.example",
		};
		// The store is created here rather than by the container, so its client key can be copied
		// into static settings before Build, and this same instance is then registered.
		var auth = new ElvitiaAuthStore();
		if (auth.HasValidKey && !string.IsNullOrWhiteSpace(auth.ClientKey))
		{
			Elvitia.SDK.Models.ElvitiaStaticSettings.ClientKey = auth.ClientKey!;
		}
		builder.Services.AddSingleton(markdownOptions);
		builder.Services.AddSingleton(auth);
		builder.Services.AddSingleton<OrcAuthService>();
		builder.Services.AddSingleton<IFenbeTixApi, FenbeTixSdkApi>();
		// The lambda resolves the store on each call, so HasValidKey is read when
		// FenbeTixDocsService asks for it, not when the service is registered.
		builder.Services.AddSingleton(sp =>
		{
			var api = sp.GetRequiredService<IFenbeTixApi>();
			return new FenbeTixDocsService(api, () => sp.GetRequiredService<ElvitiaAuthStore>().HasValidKey);
		});
		builder.Services.AddSingleton<RecentFilesStore>();
		builder.Services.AddSingleton<FavoriteFoldersStore>();
		// Both service types resolve to the one FavoriteFoldersStore singleton.
		builder.Services.AddSingleton<IFavoriteFolderRoots>(sp => sp.GetRequiredService<FavoriteFoldersStore>());
		builder.Services.AddSingleton<FolderTreeService>();
		builder.Services.AddSingleton<MarkdownLinkMapService>();
		builder.Services.AddSingleton<ThemeService>();
		builder.Services.AddSingleton<MarkdownDocumentService>();
		builder.Services.AddSingleton<ISpellSuggestService, SpellSuggestService>();
		builder.Services.AddSingleton<IAppUpdateService, WindowsVelopackUpdateService>();

		var app = builder.Build();
		var documentService = app.Services.GetRequiredService<MarkdownDocumentService>();
		documentService.CaptureLaunchArgs(Environment.GetCommandLineArgs());
		// The handler may run off the UI thread, so it posts its work to the main thread. Any
		// exception during opening or activation is discarded.
		WindowsSingleInstance.SetOpenHandler(path =>
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				try
				{
					app.Services.GetRequiredService<MarkdownDocumentService>().RequestOpenPathOrActivate(path);
					App.ActivateMainWindow();
				}
				catch
				{
					// Best-effort bring-to-front.
				}
			});
		});

		return app;
	}

	/// <summary>
	/// The first settings file found on disk is added, and the search stops. Only if none exists
	/// are the embedded resource names tried, in order. If none of them match, no settings source
	/// is added.
	/// </summary>
	private static void LoadAppSettings(MauiAppBuilder builder)
	{
		foreach (var path in CandidateAppSettingsPaths())
		{
			if (File.Exists(path))
			{
				builder.Configuration.AddJsonFile(path, optional: false, reloadOnChange: false);
				return;
			}
		}

		// Fallback for odd MSIX/WinUI hosts where the desktop output root can
		// differ from the usual AppContext.BaseDirectory shape.
		var assembly = typeof(MauiProgram).Assembly;
		foreach (var name in new[]
		{
			"Elvitia.Markdown.Resources.Raw.appsettings.json",
			"appsettings.json",
			"Resources.Raw.appsettings.json",
		})
		{
			using var stream = assembly.GetManifestResourceStream(name);
			if (stream is not null)
			{
				builder.Configuration.AddJsonStream(stream);
				return;
			}
		}
	}

	private static IEnumerable<string> CandidateAppSettingsPaths()
	{
		yield return Path.Combine(AppContext.BaseDirectory, "appsettings.json");
		yield return Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", "appsettings.json");
		// This path climbs four directories above the base directory into Resources/Raw.
		yield return Path.Combine(
			AppContext.BaseDirectory,
			"..", "..", "..", "..",
			"Resources", "Raw", "appsettings.json");
	}

	private static void ConfigureOrcFromSettings(IConfiguration configuration)
	{
		var host = configuration["Elvitia:OrcIpAddressOrDomain"];
		if (!string.IsNullOrWhiteSpace(host))
		{
			ElvitiaStaticSettings.OrcIpAddressOrDomain = host;
		}

		// A port is applied only if it parses as an integer above zero. For example, "0" or "abc"
		// leaves the existing OrcPort unchanged.
		if (int.TryParse(configuration["Elvitia:OrcPort"], out var port) && port > 0)
		{
			ElvitiaStaticSettings.OrcPort = port;
		}

		// Only text that bool.TryParse accepts, such as "true" or "False", changes OrcUseSSL. Any
		// other value leaves it unchanged.
		if (bool.TryParse(configuration["Elvitia:OrcUseSSL"], out var useSsl))
		{
			ElvitiaStaticSettings.OrcUseSSL = useSsl;
		}

		// A blank or missing secret key leaves the existing static SecretKey in place.
		var secretKey = configuration["Elvitia:SecretKey"];
		if (!string.IsNullOrWhiteSpace(secretKey))
		{
			ElvitiaStaticSettings.SecretKey = secretKey;
		}
	}
}
