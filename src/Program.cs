/*
 * Startup stops at once if the installation check throws, showing a failure message instead.
 * Otherwise it runs the Velopack hook, sets the device id, sends unhandled ReactiveUI errors to
 * the same logging and Sentry path as startup failures, and starts Avalonia with the classic
 * desktop lifetime. Each stage writes a diagnostic line, so the last one shows how far startup
 * got.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;
using Gml.Launcher.Core.Extensions;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Sentry;
using Velopack;

namespace Gml.Launcher;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        LauncherDiagnostics.Write("Startup: process entered");
        try
        {
            ReleaseTrust.VerifyInstallation();
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.WriteException(exception);
            ReleaseTrust.ShowIntegrityFailure();
            return;
        }

        try
        {

            LauncherDiagnostics.Write("Startup: integrity checked");
            // Velopack's Run sits early in Main because during install or update hooks it may
            // handle the launch and exit the process.
            VelopackApp.Build().Run();
            LauncherDiagnostics.Write("Startup: updater initialized");
            DeviceProofTransport.ConfigureDeviceId();
            LauncherDiagnostics.Write("Startup: authentication configured");
            RxApp.DefaultExceptionHandler = Observer.Create<Exception>(GlobalExceptionHandler);
            
            BuildAvaloniaApp(args).StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            LauncherDiagnostics.WriteException(e);
            // Only the exception type name goes to Sentry, with a fallback if FullName is null.
            SentrySdk.CaptureMessage(e.GetType().FullName ?? "Launcher error", SentryLevel.Error);
        }
    }

    static void GlobalExceptionHandler(Exception exception)
    {
        LauncherDiagnostics.WriteException(exception);
        SentrySdk.CaptureMessage(exception.GetType().FullName ?? "Launcher error", SentryLevel.Error);
    }

    public static AppBuilder BuildAvaloniaApp(string[]? args = null)
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .RegisterServices(args ?? Array.Empty<string>())
            .LogToTrace()
            .UseReactiveUI();
    }
}
