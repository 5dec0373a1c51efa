/*
 * Maps each page view model to a new view, with that model as its DataContext. A view is built on
 * every resolve, and nothing is reused. A view model without a case throws
 * ArgumentOutOfRangeException naming its type, so every new page type needs its own case here.
 */
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Pages;

namespace Gml.Launcher.Core.Helpers;

/// <summary>
/// Gives the routed view host the view of each page's view model.
/// </summary>
public class AppViewLocator : IViewLocator
{
    public IViewFor? ResolveView<T>(T? viewModel, string? contract = null) => viewModel switch
    {
        LoginPageViewModel context => new LoginPageView { DataContext = context },
        OverviewPageViewModel context => new OverviewPageView { DataContext = context },
        ProfilePageViewModel context => new ProfilePageView { DataContext = context },
        ScreenshotGalleryPageViewModel context => new ScreenshotGalleryPageView { DataContext = context },
        SeasonPageViewModel context => new SeasonPageView { DataContext = context },
        DiagnosticsPageViewModel context => new DiagnosticsPageView { DataContext = context },
        _ => throw new ArgumentOutOfRangeException(nameof(viewModel), viewModel?.GetType().Name, "No view for this page.")
    };
}
