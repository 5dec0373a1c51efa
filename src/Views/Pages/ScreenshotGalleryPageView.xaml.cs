using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class ScreenshotGalleryPageView : ReactiveUserControl<ScreenshotGalleryPageViewModel>
{
    public ScreenshotGalleryPageView()
    {
        // Loads the compiled layout; named controls exist only after this call.
        InitializeComponent();
    }
}
