/*
 * Avalonia view for the profile page, bound to ProfilePageViewModel; its constructor registers an
 * empty activation block, then loads its XAML.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class ProfilePageView : ReactiveUserControl<ProfilePageViewModel>
{
    public ProfilePageView()
    {
        // Registering activation, even with an empty block, lets ReactiveUI activate the bound
        // view model if it supports activation.
        this.WhenActivated(disposables => { });
        AvaloniaXamlLoader.Load(this);
    }
}
