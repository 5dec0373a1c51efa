/*
 * Boots the desktop UI in two stages: a splash window is shown and its view model's
 * InitializeAsync is awaited, then the window returned by the splash screen becomes the main
 * window and the splash is closed. Lifetimes that are not classic desktop skip both windows and
 * only run the base initialization.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Gml.Launcher.ViewModels;
using Gml.Launcher.Views.SplashScreen;
using Splat;
using Velopack;
using Velopack.Sources;
// ReSharper disable ObjectCreationAsStatement

namespace Gml.Launcher;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var version = typeof(App).Assembly.GetName().Version?.ToString(3);

            // start up screen
            var splashScreen = new SplashScreenViewModel(null, null, null, null, null);
            var splashScreenWindow = new SplashScreen { DataContext = splashScreen };
            desktop.MainWindow = splashScreenWindow;
            splashScreenWindow.Show();

            base.OnFrameworkInitializationCompleted();

            await splashScreen.InitializeAsync();

            // main window
            LauncherDiagnostics.Write("Startup: creating main window");
            // The new main window is assigned and shown before the splash closes, because with the
            // default shutdown mode closing the last open window ends the app.
            desktop.MainWindow = splashScreenWindow.GetMainWindow();
            desktop.MainWindow.Show();
            LauncherDiagnostics.Write("Startup: main window shown");
            LauncherActivity.Record("Лаунчер открыт", $"Версия {version}");
            
            splashScreenWindow.Close();
            return;
        }

        base.OnFrameworkInitializationCompleted();
    }

}
