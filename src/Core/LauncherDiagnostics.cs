
namespace Gml.Launcher.Core;

/// <summary>
/// The launcher's own log: a file in its data folder, whose recent lines also feed the diagnostics
/// page through <see cref="Services.LogHandler"/>.
/// </summary>
public static class LauncherDiagnostics
{
    private static readonly object Sync = new();

    /// <summary>
    /// RENVIREN_DATA_DIR lets tests and side-by-side installs keep their own session, device id and
    /// log; everything else uses the per-user application data folder.
    /// </summary>
    public static string DataDirectory { get; } =
        Environment.GetEnvironmentVariable("RENVIREN_DATA_DIR") is { Length: > 0 } directory
            ? directory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRen");

    public static string LogPath => Path.Combine(DataDirectory, "launcher.log");

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        Services.LogHandler.Append(line);
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A locked or read-only log must never stop the launcher; the line stays in memory.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static void WriteException(Exception exception) => Write($"ERROR {exception}");
}
