/*
 * Registers the launcher's services as locator singletons while the app is built. These are the
 * options from settings and arguments, a client manager for the configured host with game files
 * under the data folder's game directory, localization, system info and the in-memory log. This
 * must run before any view model falls back to the locator.
 */
using Gml.Client;
using Gml.Client.Interfaces;
using Splat;

namespace Gml.Launcher.Core.Extensions;

public static class AppBuilderExtensions
{
    public static AppBuilder RegisterServices(this AppBuilder builder, string[] args)
    {
        // Throws InvalidOperationException when neither the settings file nor the arguments give a
        // Host.
        var options = LauncherOptions.Load(args);
        var installationDirectory = Path.Combine(LauncherDiagnostics.DataDirectory, "game");

        Locator.CurrentMutable.RegisterConstant(options);
        Locator.CurrentMutable.RegisterConstant<IGmlClientManager>(new GmlClientManager(options.Host, installationDirectory));
        Locator.CurrentMutable.RegisterConstant<ILocalizationService>(new ResourceLocalizationService());
        Locator.CurrentMutable.RegisterConstant<ISystemService>(new SystemService());
        Locator.CurrentMutable.RegisterConstant(new LogHandler());

        return builder;
    }
}
