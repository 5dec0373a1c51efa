/*
 * Splash window bound to its view model that loads its markup and can build a main window.
 */
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels;

namespace Gml.Launcher.Views.SplashScreen
{
    public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        public MainWindow GetMainWindow()
        {
            // Each call creates a new, unshown window with a fresh view model.
            return new MainWindow
            {
                DataContext = new MainWindowViewModel(null, null),
            };
        }
    }
}
