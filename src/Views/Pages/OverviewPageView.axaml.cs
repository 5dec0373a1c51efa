/*
 * Code-behind for the overview page: after loading its XAML it sets up the news list's panel and
 * card template, and its two click handlers open modal windows owned by the enclosing Window.
 * Picking a server writes the result into the list view model's selected profile, while the
 * resource-packs window gets a folder resolver bound to the profile selected at click time.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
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
        // Must run before FindControl, since NewsList exists only once the XAML is loaded.
        AvaloniaXamlLoader.Load(this);
        var news = this.FindControl<ItemsControl>("NewsList")!;
        news.ItemsPanel = new FuncTemplate<Panel?>(CreateNewsItemsPanel);
        // Every item gets a fresh card; the item data passed in is ignored here.
        news.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateNewsCard());
    }

    /// <summary>
    /// The picker returns the chosen server, or nothing when it is closed.
    /// </summary>
    private async void ServerPickerClicked(object? sender, RoutedEventArgs args)
    {
        // ShowDialog needs a Window owner, so the handler does nothing when not hosted in one.
        if (ViewModel is not { } model || TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var picker = new ServerPickerWindow(model.ListViewModel.Profiles, model.ListViewModel.SelectedProfile?.Name);
        // The selection changes only when a non-null profile comes back.
        if (await picker.ShowDialog<Gml.Dto.Profile.ProfileReadDto?>(owner) is { } profile)
            model.ListViewModel.SelectedProfile = profile;
    }

    /// <summary>
    /// Открывает окно пакетов ресурсов для профиля, выбранного в ListViewModel.SelectedProfile.
    /// Путь до папки окно получает через делегат, который обращается к ViewModel.ResolvePackFolder.
    /// </summary>
    private async void ResourcePacksClicked(object? sender, RoutedEventArgs args)
    {
        var model = ViewModel;
        var profile = model?.ListViewModel.SelectedProfile;
        // Clicks are ignored while the model is processing or no profile is selected.
        if (model == null || profile == null || model.IsProcessing)
            return;

        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var window = new ResourcePacksWindow(
            profile,
            kind => model.ResolvePackFolder(profile, kind));

        await window.ShowDialog(owner);
    }
}
