/*
 * Runs the launcher start as the program does: the splash's four stages, then the main window. It
 * checks that the backend was reached and that, with no saved session, the main window opens on
 * the login page and shows that page's view.
 */
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Pages;
using Gml.Launcher.Views.SplashScreen;

namespace RenviRen.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Splash_runs_its_four_stages_then_the_main_window_opens_on_the_login_page()
    {
        // Removes any saved session so the start page cannot skip login.
        File.Delete(LoginPageViewModel.SessionPath);
        var splash = new SplashScreenViewModel(null, null, null, null, null);
        var splashWindow = new SplashScreen { DataContext = splash };
        splashWindow.Show();

        await splash.InitializeAsync();

        Assert.True(splash.IsFilesStage && splash.IsNetworkStage && splash.IsAssetsStage && splash.IsInterfaceStage);
        Assert.Equal(100, splash.Progress);
        Assert.False(GlobalVariables.BackendInactive);

        var mainWindow = splashWindow.GetMainWindow();
        mainWindow.Show();
        splashWindow.Close();
        var model = Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
        Assert.IsType<LoginPageViewModel>(await model.StartPage);
        // Flushes queued UI work so the routed page's view exists before the visual tree is
        // searched.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(mainWindow.GetVisualDescendants().OfType<LoginPageView>());
        mainWindow.Close();
    }
}
