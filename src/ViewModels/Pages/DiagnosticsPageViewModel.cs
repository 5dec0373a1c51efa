/*
 * Runs a fixed sequence of local checks and gathers each result as a DiagnosticCheckItem for
 * display: operating system, memory, install folder writability and free space, Java, backend
 * response time, mod files and recent log lines. RunDiagnosticsAsync starts once from the
 * constructor and again through RunDiagnosticsCommand, then derives Summary by counting items
 * whose Status matches the fixed strings set by Warning and Failed. ExportSupportArchiveAsync zips
 * the current Summary, Checks and the in-memory log lines into a "support" folder and opens that
 * folder. The archive reflects whatever the last run produced, or the default texts if no run has
 * finished.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// Local diagnostics that helps players fix the most common launch and install issues.
/// </summary>
public sealed class DiagnosticsPageViewModel : PageViewModelBase
{
    private readonly IGmlClientManager _gmlManager;
    private readonly ISystemService _systemService;
    private readonly LogHandler _logHandler;

    public DiagnosticsPageViewModel(IScreen screen, IGmlClientManager gmlManager,
        ISystemService? systemService = null, LogHandler? logHandler = null) : base(screen)
    {
        _gmlManager = gmlManager;
        // When no service is passed in, it is resolved from the Splat locator; a missing
        // registration throws here, so construction fails rather than the page failing later.
        _systemService = systemService ?? Locator.Current.GetService<ISystemService>()
            ?? throw new ServiceNotFoundException(typeof(ISystemService));
        _logHandler = logHandler ?? Locator.Current.GetService<LogHandler>()
            ?? throw new ServiceNotFoundException(typeof(LogHandler));

        RunDiagnosticsCommand = ReactiveCommand.CreateFromTask(RunDiagnosticsAsync);
        ExportSupportArchiveCommand = ReactiveCommand.CreateFromTask(ExportSupportArchiveAsync);

        // Fire-and-forget first run, so the page fills without user action; the IsRunning guard
        // stops a command press from starting a second run alongside it.
        _ = RunDiagnosticsAsync();
    }

    public ObservableCollection<DiagnosticCheckItem> Checks { get; } = new();
    public ICommand RunDiagnosticsCommand { get; }
    public ICommand ExportSupportArchiveCommand { get; }

    /// <summary>
    /// Fody's Reactive weaving raises change notifications for these setters, which the page binds
    /// to.
    /// </summary>
    [Reactive] public bool IsRunning { get; set; }
    [Reactive] public string Summary { get; set; } = "Подготовка диагностики…";
    [Reactive] public string LastRunAt { get; set; } = "Ещё не запускалась";
    [Reactive] public string SupportArchivePath { get; set; } = string.Empty;

    private async Task RunDiagnosticsAsync()
    {
        // Re-entry guard: a second call while a run is in progress returns immediately instead of
        // clearing Checks under the first run.
        if (IsRunning)
            return;

        IsRunning = true;
        Checks.Clear();
        Summary = "Проверяем систему и подключение…";

        // Results are collected locally and copied into Checks only after every check has
        // finished, so the bound list does not show a partial run.
        var checks = new System.Collections.Generic.List<DiagnosticCheckItem>();
        try
        {
            // Each check except the operating system and log checks catches its own exceptions, so
            // this sequence normally runs to the end; ConfigureAwait(true) returns to the captured
            // context between steps.
            checks.Add(CheckOperatingSystem());
            checks.Add(CheckMemory());
            checks.Add(await CheckInstallationDirectoryAsync().ConfigureAwait(true));
            checks.Add(await CheckJavaAsync().ConfigureAwait(true));
            checks.Add(await CheckBackendAsync().ConfigureAwait(true));
            checks.Add(CheckMods());
            checks.Add(CheckLogs());
        }
        catch (Exception ex)
        {
            // If a check throws anyway, the results gathered before it are kept and this single
            // failed item is added; the remaining checks are skipped.
            checks.Add(Failed("Диагностика", "Проверка была прервана", ex.Message));
        }

        foreach (var check in checks)
            Checks.Add(check);

        // Counting relies on Failed and Warning stamping these exact Status strings; Healthy items
        // keep custom statuses such as a latency, so they fall into the successes remainder.
        // Example: 7 items, 1 failed and 2 warnings give 4 successes and the first summary branch.
        var errors = checks.Count(check => check.Status == "Ошибка");
        var warnings = checks.Count(check => check.Status == "Внимание");
        var successes = checks.Count - errors - warnings;
        Summary = errors > 0
            ? $"Найдены проблемы: {errors}. Успешных проверок: {successes}."
            : warnings > 0
                ? $"Система готова, но есть предупреждения: {warnings}."
                : $"Все {successes} проверок пройдены — лаунчер готов к игре.";
        LastRunAt = $"Последняя проверка: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
        IsRunning = false;
    }

    private DiagnosticCheckItem CheckOperatingSystem()
    {
        var runtime = RuntimeInformation.FrameworkDescription;
        var os = RuntimeInformation.OSDescription.Trim();
        var arch = RuntimeInformation.OSArchitecture.ToString();
        return Healthy("Система", "Готово", $"{os} · {arch} · {runtime}");
    }

    private DiagnosticCheckItem CheckMemory()
    {
        try
        {
            // The result is treated as megabytes: 3072 gives 3 GB and a warning, while 4096 or
            // more is healthy.
            var memoryMb = _systemService.GetMaxRam();
            var memoryGb = memoryMb / 1024d;
            return memoryMb >= 4096
                ? Healthy("Оперативная память", "Достаточно", $"{memoryGb:0.#} ГБ доступно системе")
                : Warning("Оперативная память", "Мало памяти", $"Обнаружено {memoryGb:0.#} ГБ; рекомендуется не менее 4 ГБ");
        }
        catch (Exception ex)
        {
            return Failed("Оперативная память", "Не удалось определить", ex.Message);
        }
    }

    private async Task<DiagnosticCheckItem> CheckInstallationDirectoryAsync()
    {
        try
        {
            // An empty install directory falls back to the process working directory;
            // CreateDirectory succeeds silently if the folder already exists.
            var path = string.IsNullOrWhiteSpace(_gmlManager.InstallationDirectory)
                ? Environment.CurrentDirectory
                : _gmlManager.InstallationDirectory!;
            Directory.CreateDirectory(path);

            var root = Path.GetPathRoot(Path.GetFullPath(path));
            var drive = string.IsNullOrWhiteSpace(root) ? null : new DriveInfo(root);
            // When no drive root can be taken from the path, free space counts as 0 and the check
            // ends as a low-space warning. Bytes are divided by 1024 three times to give GB.
            var freeGb = (drive?.AvailableFreeSpace ?? 0) / 1024d / 1024d / 1024d;

            // A uniquely named probe file proves write access; any failure to create or delete it
            // goes to the catch and reports no access.
            var probePath = Path.Combine(path, $".renviren-write-test-{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probePath, "RenviRen diagnostics").ConfigureAwait(true);
            File.Delete(probePath);

            // 8 GB free is the threshold between healthy and the low-space warning.
            return freeGb >= 8
                ? Healthy("Папка игры", "Доступна", $"{path} · свободно {freeGb:0.#} ГБ")
                : Warning("Папка игры", "Мало места", $"{path} · свободно только {freeGb:0.#} ГБ");
        }
        catch (Exception ex)
        {
            return Failed("Папка игры", "Нет доступа", ex.Message);
        }
    }

    private static async Task<DiagnosticCheckItem> CheckJavaAsync()
    {
        // Without a resolvable java executable the check fails at once without starting a process.
        var javaPath = ResolveJavaPath();
        if (javaPath is null)
            return Failed("Java", "Не найдена", "Установите Java или задайте переменную JAVA_HOME");

        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = javaPath,
                    Arguments = "-version",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // Both pipes are drained before waiting, so a process that fills a redirected buffer
            // cannot block waiting for a reader.
            var standardErrorTask = process.StandardError.ReadToEndAsync();
            var standardOutputTask = process.StandardOutput.ReadToEndAsync();
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The token cancels the wait, which throws OperationCanceledException; a java that has
            // not exited by then is killed. Keep the 6 seconds in step with the message in the catch
            // below.
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree; rethrowing sends control to the outer
                // no-response branch.
                process.Kill(true);
                throw;
            }

            var standardError = await standardErrorTask.ConfigureAwait(true);
            var standardOutput = await standardOutputTask.ConfigureAwait(true);
            // java -version usually prints to standard error, so both streams are joined and the
            // first non-empty line is kept; if nothing was written, the empty output is used.
            var output = string.Join(" ", new[] { standardError, standardOutput })
                .Trim();
            var firstLine = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? output;

            return process.ExitCode == 0
                ? Healthy("Java", "Найдена", $"{firstLine} · {javaPath}")
                : Failed("Java", "Ошибка запуска", firstLine);
        }
        catch (OperationCanceledException)
        {
            return Failed("Java", "Нет ответа", "Процесс java -version не завершился за 6 секунд");
        }
        catch (Exception ex)
        {
            return Failed("Java", "Ошибка запуска", ex.Message);
        }
    }

    private async Task<DiagnosticCheckItem> CheckBackendAsync()
    {
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // The stopwatch covers only this settings request, so the status shows round-trip time
            // in milliseconds.
            var response = await _gmlManager.GetLauncherSettings().ConfigureAwait(true);
            stopwatch.Stop();

            // A reply without Data counts as a failure even though the call succeeded; the host
            // URI is shown so the player can see which server was asked.
            if (response.Data is null)
                return Failed("RenviRen API", "Нет данных", _gmlManager.HostUri.ToString());

            // Up to 1500 ms is healthy; slower replies still work but are reported as a warning.
            return stopwatch.ElapsedMilliseconds <= 1500
                ? Healthy("RenviRen API", $"{stopwatch.ElapsedMilliseconds} мс", _gmlManager.HostUri.ToString())
                : Warning("RenviRen API", $"{stopwatch.ElapsedMilliseconds} мс", "Подключение работает, но отвечает медленно");
        }
        catch (Exception ex)
        {
            return Failed("RenviRen API", "Недоступен", ex.Message);
        }
    }

    private DiagnosticCheckItem CheckMods()
    {
        try
        {
            var directory = _gmlManager.InstallationDirectory;
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return Warning("Моды", "Нет сборок", "Папка установки пока пуста");

            // Take(2001) stops enumerating large trees early; one item past 2000 is enough to
            // detect the cap. Example: 2500 jars give 2001, so the text shows the prefix with
            // 2000.
            var jarCount = Directory.EnumerateFiles(directory, "*.jar", SearchOption.AllDirectories).Take(2001).Count();
            var disabledCount = Directory.EnumerateFiles(directory, "*.jar.disabled", SearchOption.AllDirectories).Take(2001).Count();
            var capped = jarCount > 2000 || disabledCount > 2000;
            return Healthy("Моды", "Проверены", $"{(capped ? "Более " : string.Empty)}{Math.Min(jarCount, 2000)} включено · {Math.Min(disabledCount, 2000)} отключено");
        }
        catch (Exception ex)
        {
            return Warning("Моды", "Частичная проверка", ex.Message);
        }
    }

    private DiagnosticCheckItem CheckLogs()
    {
        var recentLogCount = _logHandler.RecentLogs.Count;
        // Any line containing ERROR or Exception in any letter case counts once, however many
        // times the words occur.
        var errors = _logHandler.RecentLogs.Count(line =>
            line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Exception", StringComparison.OrdinalIgnoreCase));
        return errors == 0
            ? Healthy("Последние логи", "Без ошибок", $"Строк в памяти: {recentLogCount}")
            : Warning("Последние логи", $"Ошибок: {errors}", "Добавьте архив диагностики при обращении в поддержку");
    }

    private async Task ExportSupportArchiveAsync()
    {
        try
        {
            var baseDirectory = string.IsNullOrWhiteSpace(_gmlManager.InstallationDirectory)
                ? Environment.CurrentDirectory
                : _gmlManager.InstallationDirectory!;
            var supportDirectory = Path.Combine(baseDirectory, "support");
            Directory.CreateDirectory(supportDirectory);

            var archivePath = Path.Combine(supportDirectory, $"RenviRen-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // Using declarations keep the file stream and archive open until the method returns.
            await using var stream = File.Create(archivePath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

            var info = archive.CreateEntry("diagnostics.txt");
            // In Create mode a ZipArchive allows only one open entry at a time, so each entry's
            // stream is closed by its block before the next entry is created.
            await using (var infoStream = info.Open())
            await using (var writer = new StreamWriter(infoStream, Encoding.UTF8))
            {
                await writer.WriteLineAsync("RenviRen Launcher — diagnostics");
                await writer.WriteLineAsync(LastRunAt);
                await writer.WriteLineAsync(Summary);
                await writer.WriteLineAsync();
                // Writes the items from the last completed run; during a run in progress Checks
                // may be empty.
                foreach (var check in Checks)
                    await writer.WriteLineAsync($"[{check.Status}] {check.Name}: {check.Description}");
            }

            var log = archive.CreateEntry("recent-launcher.log");
            await using (var logStream = log.Open())
            await using (var writer = new StreamWriter(logStream, Encoding.UTF8))
            {
                foreach (var line in _logHandler.RecentLogs)
                    await writer.WriteLineAsync(SanitizeLogLine(line));
            }

            SupportArchivePath = archivePath;
            ShowSuccess("Success", $"Архив создан: {archivePath}");
            OpenFolder(supportDirectory);
        }
        catch (Exception ex)
        {
            // Any failure, including folder creation, file creation or a failure to open the
            // folder, ends here as an error notice; a file already created stays on disk.
            ShowError("Error", $"Не удалось создать архив: {ex.Message}");
        }
    }

    private static string? ResolveJavaPath()
    {
        // JAVA_HOME's bin folder is tried first, then each PATH entry in order; the first existing
        // file wins, and null means none was found.
        var executableName = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            var home = Path.Combine(javaHome, "bin", executableName);
            if (File.Exists(home))
                return home;
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Empty entries and surrounding spaces are removed from PATH before each entry is combined
        // with the executable name.
        return pathValue
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(path => Path.Combine(path, executableName))
            .FirstOrDefault(File.Exists);
    }

    private static string SanitizeLogLine(string line)
    {
        var sanitized = line;
        // For each marker the text after its first occurrence is cut off entirely and replaced by
        // a redaction mark, so anything later on that line is dropped too. Example: "x token=abc
        // y" becomes "x token=[REDACTED]".
        foreach (var marker in new[] { "access_token=", "token=", "Authorization: Bearer " })
        {
            var index = sanitized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                sanitized = sanitized[..(index + marker.Length)] + "[REDACTED]";
        }
        return sanitized;
    }

    private static void OpenFolder(string path)
    {
        var executable = OperatingSystem.IsWindows() ? "explorer.exe" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        // The path is quoted so folders with spaces reach the opener as one argument.
        Process.Start(new ProcessStartInfo(executable, $"\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Healthy keeps the caller's status text as the Status, which is why success is counted as the
    /// remainder and not by matching a string.
    /// </summary>
    private static DiagnosticCheckItem Healthy(string name, string status, string description) => new()
    {
        Name = name,
        Status = status,
        Description = description,
        StatusColor = "#57D38C"
    };

    /// <summary>
    /// Warning and Failed replace the status with a fixed string that RunDiagnosticsAsync counts
    /// on, and move the caller's status text into the description.
    /// </summary>
    private static DiagnosticCheckItem Warning(string name, string status, string description) => new()
    {
        Name = name,
        Status = "Внимание",
        Description = $"{status}: {description}",
        StatusColor = "#F4C15D"
    };

    private static DiagnosticCheckItem Failed(string name, string status, string description) => new()
    {
        Name = name,
        Status = "Ошибка",
        Description = $"{status}: {description}",
        StatusColor = "#F06F78"
    };
}
