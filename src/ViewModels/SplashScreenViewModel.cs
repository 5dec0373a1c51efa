/*
 * Runs the startup stages shown by the splash: folders, backend check, update check and interface.
 * Progress steps through 25, 50, 75 and 100, and each stage sets its own flag. Services that are
 * not passed in come from the locator and may stay null until a stage needs them. A missing
 * manager fails at the start of InitializeAsync, and the other services fail at the interface
 * stage. An unreachable backend or a failed update check only delays startup with a message. A
 * verified update restarts the launcher.
 */
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.ViewModels.Base;
using Splat;
using Velopack;
using Velopack.Sources;

namespace Gml.Launcher.ViewModels;

/// <summary>
/// The start-up steps shown by the splash: files, network, assets (updates) and interface. Null
/// arguments are taken from the locator.
/// </summary>
public class SplashScreenViewModel : WindowViewModelBase
{
    /// <summary>
    /// Nullable because locator lookups may return nothing. Each one is checked where it is first
    /// needed.
    /// </summary>
    private readonly IGmlClientManager? _manager;
    private readonly LauncherOptions? _options;
    private readonly ILocalizationService? _localization;
    private readonly ISystemService? _system;
    private readonly LogHandler? _logHandler;

    public SplashScreenViewModel(IGmlClientManager? manager, LauncherOptions? options, ILocalizationService? localization,
        ISystemService? system, LogHandler? logHandler)
    {
        _manager = manager ?? Locator.Current.GetService<IGmlClientManager>();
        _options = options ?? Locator.Current.GetService<LauncherOptions>();
        _localization = localization ?? Locator.Current.GetService<ILocalizationService>();
        _system = system ?? Locator.Current.GetService<ISystemService>();
        _logHandler = logHandler ?? Locator.Current.GetService<LogHandler>();
    }

    public string Version { get; } = "v" + (typeof(SplashScreenViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    [Reactive] public string StatusText { get; private set; } = "Запуск…";
    [Reactive] public bool IsFilesStage { get; private set; }
    [Reactive] public bool IsNetworkStage { get; private set; }
    [Reactive] public bool IsAssetsStage { get; private set; }
    [Reactive] public bool IsInterfaceStage { get; private set; }
    [Reactive] public bool IsIndeterminate { get; private set; }
    [Reactive] public double Progress { get; private set; }

    public async Task InitializeAsync()
    {
        var manager = _manager ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));

        IsFilesStage = true;
        StatusText = "Проверяем папки лаунчера…";
        // Folder creation runs on the thread pool, so the splash keeps drawing during disk access.
        await Task.Run(() =>
        {
            Directory.CreateDirectory(LauncherDiagnostics.DataDirectory);
            Directory.CreateDirectory(manager.InstallationDirectory);
        });
        Progress = 25;

        IsNetworkStage = true;
        // The backend call gives no progress, so the bar is indeterminate until it returns.
        IsIndeterminate = true;
        StatusText = "Подключаемся к серверу RenviRen…";
        await CheckBackend(manager);
        IsIndeterminate = false;
        Progress = 50;

        IsAssetsStage = true;
        StatusText = "Проверяем обновления…";
        await CheckForUpdates();
        Progress = 75;

        IsInterfaceStage = true;
        StatusText = "Готовим интерфейс…";
        // Last check before the main window: the remaining services must be present.
        if (_localization is null || _system is null || _logHandler is null)
            throw new ServiceNotFoundException(typeof(ILocalizationService));
        LauncherDiagnostics.Write($"Startup: interface ready, {_system.GetMaxRam()} MB of memory");
        Progress = 100;
    }

    /// <summary>
    /// Sets GlobalVariables.BackendInactive for the rest of the launcher. Settings with no Data
    /// count as inactive, the same as an exception.
    /// </summary>
    private async Task CheckBackend(IGmlClientManager manager)
    {
        try
        {
            var settings = await manager.GetLauncherSettings();
            GlobalVariables.BackendInactive = settings.Data is null;
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Startup: backend unreachable: {exception.GetType().Name}");
            GlobalVariables.BackendInactive = true;
        }

        if (GlobalVariables.BackendInactive)
        {
            // Start goes on: the saved session and the pages say what they cannot load.
            StatusText = "Сервер RenviRen не отвечает, продолжаем без него…";
            // The pause keeps the notice on screen long enough to read before startup goes on.
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// Only a Velopack install updates itself. The downloaded package is checked against the
    /// signed release manifest before it is applied; a failed check keeps the current version.
    /// </summary>
    private async Task CheckForUpdates()
    {
        // With no update feed configured, the update stage is skipped and progress jumps to 75.
        var feed = _options?.UpdateFeed;
        if (string.IsNullOrWhiteSpace(feed))
            return;

        string? downloaded = null;
        try
        {
            var updates = new UpdateManager(new SimpleWebSource(feed));
            // A copy not installed through the update framework never updates itself.
            if (!updates.IsInstalled)
                return;

            var update = await updates.CheckForUpdatesAsync();
            if (update is null)
                return;

            IsIndeterminate = false;
            // Maps download percent into the 50–75 band. At 40 percent, the bar shows 50 + 40 / 4
            // = 60.
            await updates.DownloadUpdatesAsync(update, percent => Progress = 50 + percent / 4.0);
            var packages = Velopack.Locators.VelopackLocator.Current.PackagesDir!;
            // The path is set before verification, so the catch can delete a package that fails
            // it.
            downloaded = Path.Combine(packages, update.TargetFullRelease.FileName);
            // Verification comes before the apply step, so a package that fails it is never
            // installed.
            await ReleaseTrust.VerifyUpdate(feed, packages, update.TargetFullRelease.FileName);
            StatusText = "Устанавливаем обновление…";
            // The restarted version gets the same arguments (--host, --update-feed) as this one.
            updates.ApplyUpdatesAndRestart(update.TargetFullRelease, Environment.GetCommandLineArgs()[1..]);
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.WriteException(exception);
            // Velopack applies any newer package it finds at the next start, so a refused one goes.
            if (downloaded is not null)
                File.Delete(downloaded);
            // A CryptographicException gets the signature message, and any other failure gets the
            // generic one. Either way the current version keeps running after the pause.
            StatusText = exception is System.Security.Cryptography.CryptographicException
                ? "Обновление не прошло проверку подписи, остаётся текущая версия."
                : "Не удалось проверить обновления, остаётся текущая версия.";
            await Task.Delay(1500);
        }
    }
}
