using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class SeasonPageView : ReactiveUserControl<SeasonPageViewModel>
{
    public SeasonPageView()
    {
        InitializeComponent();
    }
}
