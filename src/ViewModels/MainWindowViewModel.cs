using System.Reactive.Subjects;
using System.Text.Json;
using GamerVII.Notification.Avalonia;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Pages;
using Splat;

namespace Gml.Launcher.ViewModels;

public class MainWindowViewModel : WindowViewModelBase, IScreen
{
    private readonly Subject<bool> _gameLaunched = new();
    private readonly IGmlClientManager _manager;

    /// <summary>
    /// Null arguments come from the locator and the saved session; a given user opens the overview
    /// directly.
    /// </summary>
    public MainWindowViewModel(IGmlClientManager? manager, ILauncherUser? user)
    {
        _manager = manager ?? Locator.Current.GetService<IGmlClientManager>()
            ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));
        StartPage = user is null ? OpenStartPage() : Task.FromResult(Open(user));
    }

    public RoutingState Router { get; } = new();

    public NotificationMessageManager Manager { get; } = new();

    public IObservable<bool> GameLaunched => _gameLaunched;

    /// <summary>Finishes once the first page is shown.</summary>
    public Task<IRoutableViewModel> StartPage { get; }

    internal void SetGameLaunched(bool isActive) => _gameLaunched.OnNext(isActive);

    internal IRoutableViewModel Open(ILauncherUser user)
        => Navigate(new OverviewPageViewModel(this, user, _manager));

    private IRoutableViewModel Navigate(IRoutableViewModel page)
    {
        Router.NavigateAndReset.Execute(page).Subscribe();
        return page;
    }

    private async Task<IRoutableViewModel> OpenStartPage()
    {
        var user = await RestoreSession();
        return user is null ? Navigate(new LoginPageViewModel(this, _manager)) : Open(user);
    }

    /// <summary>
    /// A saved session counts only while the backend still accepts its token; a rejected one is
    /// forgotten so the next start does not ask again.
    /// </summary>
    private async Task<ILauncherUser?> RestoreSession()
    {
        try
        {
            if (!File.Exists(LoginPageViewModel.SessionPath))
                return null;

            var json = SessionProtection.Unprotect(await File.ReadAllTextAsync(LoginPageViewModel.SessionPath));
            var saved = json is null ? null : JsonSerializer.Deserialize<AuthLauncherUser>(json);
            if (saved is not null && saved.IsNotExpired)
            {
                var (user, _, _) = await _manager.Auth(saved.AccessToken);
                if (user.IsAuth)
                    return user;
            }

            File.Delete(LoginPageViewModel.SessionPath);
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Session restore failed: {exception.GetType().Name}");
        }

        return null;
    }
}
