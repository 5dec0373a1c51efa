/*
 * Starts one backend server process for the whole test run and gives tests its base URL. The first
 * read of Url runs Start. Start asks the OS for a free loopback port, launches the newest built
 * GmlBackend.dll with dotnet on that port, and polls the settings endpoint until it answers.
 * RepositoryRoot is found by walking up from the test binaries, and it locates the backend folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RenviRen.Tests;

/// <summary>
/// The backend stand-in (stubs/GmlBackend), started once per test run on a free loopback port.
/// </summary>
public static class Backend
{
    /// <summary>
    /// Lazy in its default thread-safe mode runs Start at most once, even when tests in parallel
    /// read Url together. If Start throws, that exception is cached and rethrown on every later
    /// read.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);

    public static string Url => Started.Value;

    public static string RepositoryRoot { get; } = FindRoot();

    private static string Start()
    {
        // Binding to port 0 lets the OS pick an unused port. The listener is stopped before the
        // child starts, so the child can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var backend = Path.Combine(RepositoryRoot, "stubs", "GmlBackend");
        // Several builds can exist under bin, for example one per configuration or target
        // framework. Ordering by write time picks the most recently built one. First throws when
        // no build exists.
        var dll = Directory.GetFiles(Path.Combine(backend, "bin"), "GmlBackend.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}")
        {
            WorkingDirectory = backend,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // The handlers discard each line, but asynchronous reading keeps draining both redirected
        // pipes, so the child never blocks on a full output buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Kill(true) ends the whole process tree. An InvalidOperationException, as when the
        // process has already exited, is swallowed so shutdown goes on.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch (InvalidOperationException) { } };

        var url = $"http://127.0.0.1:{port}";
        using var client = new HttpClient();
        // 100 attempts with 200 ms between them allow roughly 20 seconds plus request time. A
        // refused connection surfaces through .Result as an AggregateException, and a non-success
        // status simply leads to another try.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                if (client.GetAsync(url + "/api/v1/settings").Result.IsSuccessStatusCode)
                    return url;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("The backend stand-in did not start.");
    }

    /// <summary>
    /// Climbs from the test binary folder one parent at a time until it finds a folder that holds
    /// "stubs". If it reaches the file system root first, it throws.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("Repository root not found.");
    }
}
