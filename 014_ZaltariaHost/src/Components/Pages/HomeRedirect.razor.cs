/*
 * Redirects the root path to /ui on initialization, replacing the history entry instead of adding
 * one.
 */
using Microsoft.AspNetCore.Components;

namespace Zaltaria.Host.Components.Pages;

[Route("/")]
public class HomeRedirect : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void OnInitialized() => Nav.NavigateTo("/ui", false, true);
}
