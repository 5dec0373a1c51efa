#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class OverviewPageView : ReactiveUserControl<ViewModels.Pages.OverviewPageViewModel>
{
    public OverviewPageView()
    {
        this.WhenActivated(_ => { });
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Открывает окно пакетов ресурсов для профиля, выбранного в ListViewModel.SelectedProfile.
    /// Путь до папки окно получает через делегат, который обращается к ViewModel.ResolvePackFolder.
    /// </summary>
    private async void ResourcePacksClicked(object? sender, RoutedEventArgs args)
    {
        var model = ViewModel;
        var profile = model?.ListViewModel.SelectedProfile;
        if (model == null || profile == null || model.IsProcessing)
            return;

        // ShowDialog needs an owning Window; in any other host nothing opens.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var window = new ResourcePacksWindow(
            profile,
            kind => model.ResolvePackFolder(profile, kind));

        await window.ShowDialog(owner);
    }
}
