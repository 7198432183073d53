/*
 * Hosts the Blazor web view and mounts Routes at the #app element. Each time the page is resized,
 * the web view is sized to match the page, and WebView2 zoom control is turned off once the view
 * is initialized.
 */
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.UI.Xaml.Controls;
using Web = Microsoft.AspNetCore.Components.WebView.Maui;

namespace Elvitia.Markdown;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();

        this.blazorWebView.RootComponents.Add(new Web.RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(Components.Routes),
        });

        SizeChanged += OnPageSizeChanged;
        blazorWebView.BlazorWebViewInitialized += OnBlazorWebViewInitialized;
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // A page with no real size yet, such as zero width at startup, leaves the web view's size
        // requests unchanged.
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // Hybrid can start with a zero-sized MAUI child; give WebView2 an
        // explicit measurement target whenever the page has real bounds.
        blazorWebView.WidthRequest = Width;
        blazorWebView.HeightRequest = Height;
        blazorWebView.InvalidateMeasure();
    }

    private static void OnBlazorWebViewInitialized(
        object? sender,
        BlazorWebViewInitializedEventArgs e)
    {
        var webView = e.WebView;
        var core = webView?.CoreWebView2;
        // If the platform web view or its CoreWebView2 is not available, there is nothing to
        // configure.
        if (core is null)
        {
            return;
        }

        // Zaltaria+wheel otherwise zooms the page.
        core.Settings.IsZoomControlEnabled = false;
    }
}
