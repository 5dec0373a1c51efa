/*
 * Avalonia control whose ViewModel property is typed as DiagnosticsPageViewModel.
 */
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class DiagnosticsPageView : ReactiveUserControl<DiagnosticsPageViewModel>
{
    public DiagnosticsPageView()
    {
        // Loads the paired XAML markup; without it the control stays empty.
        InitializeComponent();
    }
}
