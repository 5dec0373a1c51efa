/*
 * Main page after sign-in. Its constructor starts loading profiles and news and exposes that work
 * as Loading. Play launches the selected profile and holds IsProcessing for the whole game
 * session. It tells the main window when the game starts and when it ends. Other pages are pushed
 * with Navigate, not the main window's reset, so going back returns here. Each of them gets the
 * same screen, user and manager.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Dto.Profile;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Components;

namespace Gml.Launcher.ViewModels.Pages;

public class OverviewPageViewModel : PageViewModelBase
{
    private readonly IGmlClientManager _manager;

    public OverviewPageViewModel(IScreen screen, ILauncherUser user, IGmlClientManager manager)
        : base(screen)
    {
        User = user;
        _manager = manager;

        PlayCommand = ReactiveCommand.CreateFromTask(Play);
        OpenNewsCommand = OpenLinkCommand;
        // A new page instance is built on each click.
        OpenProfileCommand = ReactiveCommand.Create(() => Open(new ProfilePageViewModel(screen, user, manager)));
        OpenScreenshotsCommand = ReactiveCommand.Create(() => Open(new ScreenshotGalleryPageViewModel(screen, user, manager)));
        // The selected profile's name is read when the command runs. Without a selection the
        // season page gets an empty string.
        OpenSeasonCommand = ReactiveCommand.Create(() =>
            Open(new SeasonPageViewModel(screen, user, manager, ListViewModel.SelectedProfile?.Name ?? string.Empty)));
        OpenDiagnosticsCommand = ReactiveCommand.Create(() => Open(new DiagnosticsPageViewModel(screen, manager)));

        // Started without awaiting. Failures are handled inside LoadAsync, so the constructor does
        // not throw because of them.
        Loading = LoadAsync();
    }

    public ILauncherUser User { get; }

    public ListViewModel ListViewModel { get; } = new();

    public ObservableCollection<LauncherNewsInfo> News { get; } = new();

    [Reactive] public bool IsProcessing { get; private set; }

    /// <summary>Finishes once profiles and news have been asked for.</summary>
    public Task Loading { get; }

    public ICommand PlayCommand { get; }
    public ICommand OpenNewsCommand { get; }
    public ICommand OpenProfileCommand { get; }
    public ICommand OpenScreenshotsCommand { get; }
    public ICommand OpenSeasonCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }

    /// <summary>
    /// Packs and shaders live in the profile's own game folder, where the client puts its files.
    /// </summary>
    public Task<string> ResolvePackFolder(ProfileReadDto profile, bool shaders)
        => Task.FromResult(Path.Combine(_manager.InstallationDirectory, "clients", profile.Name,
            shaders ? "shaderpacks" : "resourcepacks"));

    /// <summary>
    /// Pushes onto the navigation stack, so the back command returns to this page.
    /// </summary>
    private void Open(IRoutableViewModel page) => HostScreen.Router.Navigate.Execute(page).Subscribe();

    private async Task LoadAsync()
    {
        try
        {
            // Profiles are fetched with the user's access token. If this call throws, news is
            // never requested.
            foreach (var profile in await _manager.GetProfiles(User.AccessToken))
                ListViewModel.Profiles.Add(profile);
            // Keeps an existing selection. With no profiles it stays null, and Play then does
            // nothing.
            ListViewModel.SelectedProfile ??= ListViewModel.Profiles.FirstOrDefault();

            foreach (var item in await _manager.GetNews())
                News.Add(item);
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.WriteException(exception);
            ShowError("Ошибка", "Не удалось загрузить серверы и новости. Проверьте подключение.");
        }
    }

    /// <summary>
    /// Ensures the profile's files, starts the game, waits for it to exit and reports the start and
    /// stop to the main window. IsProcessing stays true until the process ends, so Play cannot
    /// launch a second copy meanwhile.
    /// </summary>
    private async Task Play()
    {
        var profile = ListViewModel.SelectedProfile;
        if (profile is null || IsProcessing)
            return;

        IsProcessing = true;
        try
        {
            // Files are completed before the start, so StartGame runs against an up-to-date client
            // folder.
            await _manager.DownloadMissingFiles(User.AccessToken, profile);
            // The process handle is disposed when the outer try block ends, after the exit signal
            // below.
            using var process = await _manager.StartGame(User, profile);
            LauncherActivity.Record("Игра запущена", profile.DisplayName);
            (HostScreen as MainWindowViewModel)?.SetGameLaunched(true);
            // The inner finally reports the stop even if the wait throws, so the main window never
            // stays in the running state.
            try
            {
                await process.WaitForExitAsync();
            }
            finally
            {
                (HostScreen as MainWindowViewModel)?.SetGameLaunched(false);
                LauncherActivity.Record("Игра завершена", profile.DisplayName);
            }
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.WriteException(exception);
            // Download, start and wait errors all show the exception's own message.
            ShowError("Ошибка запуска", exception.Message);
        }
        finally
        {
            IsProcessing = false;
        }
    }
}
