/*
 * Gives every routed page its host screen, a localization service, a back command that pops the
 * host router, and a command that opens a URL. The localization service is the one passed in, else
 * the locator's, else a ServiceNotFoundException is thrown. Notifications are always written to
 * the launcher log. They are queued in the main window's notification manager, with a success or
 * error accent color, only when the host screen is the main window.
 */
using System.Diagnostics;
using System.Windows.Input;
using Gml.Launcher.Core.Exceptions;
using Splat;

namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// Base of every routed page: navigation back, links in the browser and notifications in the main
/// window.
/// </summary>
public class PageViewModelBase : ViewModelBase, IRoutableViewModel
{
    protected PageViewModelBase(IScreen screen, ILocalizationService? localizationService = null)
    {
        HostScreen = screen;
        LocalizationService = localizationService
                              ?? Locator.Current.GetService<ILocalizationService>()
                              ?? throw new ServiceNotFoundException(typeof(ILocalizationService));
        GoBackCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.NavigateBack.Execute());
        OpenLinkCommand = ReactiveCommand.Create<string>(OpenLink);
    }

    /// <summary>
    /// The runtime class name, so each page type gets its own route segment.
    /// </summary>
    public string UrlPathSegment => GetType().Name;

    public IScreen HostScreen { get; }

    public ILocalizationService LocalizationService { get; }

    public ICommand GoBackCommand { get; }

    public ICommand OpenLinkCommand { get; }

    protected void ShowSuccess(string title, string text) => Notify(title, text, "#4ADE9C");

    protected void ShowError(string title, string text) => Notify(title, text, "#F06F78");

    private void Notify(string title, string text, string accent)
    {
        // Logged first, so the notification stays in the log even when the host has no
        // notification manager.
        LauncherDiagnostics.Write($"Notification: {title}: {text}");
        (HostScreen as MainWindowViewModel)?.Manager.Queue(title, text, accent);
    }

    protected void OpenLink(string url)
    {
        try
        {
            // Shell execute hands the URL to the system browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Recorded only after the process started. A failure shows an error notification
            // instead.
            LauncherActivity.Record("Открыта ссылка", url);
        }
        catch (Exception exception)
        {
            ShowError("Ошибка", $"Не удалось открыть ссылку: {exception.Message}");
        }
    }
}
