/*
 * Login page control typed to LoginPageViewModel, with its layout loaded from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class LoginPageView : ReactiveUserControl<LoginPageViewModel>
{
    public LoginPageView()
    {
        this.WhenActivated(disposables => { });
        // Builds this control's visual tree from its matching XAML file.
        AvaloniaXamlLoader.Load(this);
    }
}
