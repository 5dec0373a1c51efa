using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Gml.Launcher;
using Gml.Launcher.Core.Extensions;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RenviRen.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviRen.Tests;

/// <summary>
/// The launcher's own App and service registration, on Avalonia's headless platform, pointed at the
/// backend stand-in on a loopback port.
/// </summary>
public static class TestAppBuilder
{
    /// <summary>
    /// Runs when the test assembly loads, before anything reads the launcher's data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
        => Environment.SetEnvironmentVariable("RENVIREN_DATA_DIR",
            Directory.CreateTempSubdirectory("renviren-tests-").FullName);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .RegisterServices(["--host", Backend.Url])
        .UseReactiveUI();
}
