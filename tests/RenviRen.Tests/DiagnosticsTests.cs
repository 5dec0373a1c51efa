/*
 * Tests the diagnostics page view model against the shared launcher session from Session. It
 * checks the full run opened from the overview with its summary and support archive, the memory
 * threshold, a backend that fails or is absent, error counting and token hiding in the log, and
 * the Java lookup order. Each page starts its first run in its constructor. Finished polls
 * IsRunning before any assertion, and it is called again after RunDiagnosticsCommand.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Gml.Client.Interfaces;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// The exact order the page must list its checks in; the first test compares the whole
    /// sequence. Check finds an entry by one of these names.
    /// </summary>
    private static readonly string[] CheckNames =
        ["Система", "Оперативная память", "Папка игры", "Java", "RenviRen API", "Моды", "Последние логи"];

    [AvaloniaFact]
    public async Task Diagnostics_page_from_the_overview_runs_seven_checks_sums_them_up_and_writes_the_support_archive()
    {
        var (window, overview) = await OpenOverview();

        await Execute(overview.OpenDiagnosticsCommand);
        var page = Assert.IsType<DiagnosticsPageViewModel>(window.Router.GetCurrentViewModel());
        await Finished(page);

        Assert.Equal(CheckNames, page.Checks.Select(check => check.Name));
        Assert.EndsWith(" мс", Check(page, "RenviRen API").Status);
        var errors = page.Checks.Count(check => check.Status == "Ошибка");
        var warnings = page.Checks.Count(check => check.Status == "Внимание");
        // Errors outrank warnings in the summary. For example, 1 error and 2 warnings give
        // "Найдены проблемы: 1. Успешных проверок: 4.", since 7 - 1 - 2 = 4. With 0 errors and 2
        // warnings, it gives the warnings line instead.
        Assert.Equal(errors > 0 ? $"Найдены проблемы: {errors}. Успешных проверок: {7 - errors - warnings}."
            : warnings > 0 ? $"Система готова, но есть предупреждения: {warnings}."
            : "Все 7 проверок пройдены — лаунчер готов к игре.", page.Summary);
        Assert.StartsWith("Последняя проверка: ", page.LastRunAt);

        await Execute(page.ExportSupportArchiveCommand);
        // The archive must sit directly in the "support" folder under the installation directory.
        Assert.Equal(Path.Combine(Manager.InstallationDirectory, "support"), Path.GetDirectoryName(page.SupportArchivePath));
        using var archive = ZipFile.OpenRead(page.SupportArchivePath);
        // Exactly two entries, in this order; any extra file fails the test.
        Assert.Equal(["diagnostics.txt", "recent-launcher.log"], archive.Entries.Select(entry => entry.FullName));
        var report = await new StreamReader(archive.GetEntry("diagnostics.txt")!.Open()).ReadToEndAsync();
        Assert.Contains(page.Summary, report);
        Assert.Contains("] RenviRen API: ", report);
        Assert.Contains(window.Manager.Messages, message => message.Message == $"Архив создан: {page.SupportArchivePath}");
    }

    /// <summary>
    /// 4095 MB still warns but is shown as "4 ГБ". So the shown figure is rounded (4095 / 1024 ≈
    /// 4.0), while the limit compares the raw megabytes against 4096. 3072 MB gives exactly 3.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(3072UL, "Внимание", "Мало памяти: Обнаружено 3 ГБ; рекомендуется не менее 4 ГБ")]
    [InlineData(4095UL, "Внимание", "Мало памяти: Обнаружено 4 ГБ; рекомендуется не менее 4 ГБ")]
    [InlineData(4096UL, "Достаточно", "4 ГБ доступно системе")]
    public async Task Memory_under_4096_MB_warns(ulong megabytes, string status, string description)
    {
        // SystemService reports this machine's memory; the limit needs a value the test sets.
        var page = new DiagnosticsPageViewModel(new Screen(), Manager, new FixedMemory(megabytes));
        await Finished(page);

        var memory = Check(page, "Оперативная память");
        Assert.Equal((status, description), (memory.Status, memory.Description));
    }

    [AvaloniaTheory]
    [InlineData(true, "Нет данных: ")]
    [InlineData(false, "Недоступен: ")]
    public async Task Backend_that_gives_no_data_or_does_not_answer_fails_the_API_check_and_the_summary_counts_it(
        bool answers, string description)
    {
        // Every request gets a 500 with a message body. When answers is false, the server is
        // disposed before the page exists, so the API check cannot connect. That gives
        // "Недоступен" instead of "Нет данных".
        using var server = new ScriptedBackend(_ => (500, """{"message":"Внутренняя ошибка"}"""));
        if (!answers)
            server.Dispose();

        var page = new DiagnosticsPageViewModel(new Screen(), server.Manager, new SystemService());
        await Finished(page);

        var api = Check(page, "RenviRen API");
        Assert.Equal("Ошибка", api.Status);
        Assert.StartsWith(description, api.Description);
        Assert.StartsWith("Найдены проблемы: ", page.Summary);
    }

    [AvaloniaFact]
    public async Task Log_lines_with_ERROR_or_Exception_count_once_each_and_the_archive_log_hides_tokens()
    {
        var page = new DiagnosticsPageViewModel(new Screen(), Manager, new SystemService());
        await Finished(page);
        // The launcher log is shared with earlier runs and tests, so the count is taken as a
        // baseline rather than assumed to be zero.
        var before = ErrorCount(page);

        // Three of these six lines name an error: "ERROR", "IOException", and a lowercase line
        // with both words. The count must rise by exactly 3. That means matching ignores case and
        // a line with both words counts once, while the three token lines count for nothing.
        LauncherDiagnostics.Write("ERROR download failed");
        LauncherDiagnostics.Write("System.IO.IOException: disk full");
        LauncherDiagnostics.Write("error and exception in one line");
        LauncherDiagnostics.Write("GET /api/v1/season?access_token=SECRET-ONE&page=2");
        LauncherDiagnostics.Write("Authorization: Bearer SECRET-TWO");
        LauncherDiagnostics.Write("refresh token=SECRET-THREE");
        // The command may return before the run ends, so Finished waits for IsRunning to drop
        // again.
        await Execute(page.RunDiagnosticsCommand);
        await Finished(page);
        Assert.Equal(before + 3, ErrorCount(page));

        await Execute(page.ExportSupportArchiveCommand);
        using var archive = ZipFile.OpenRead(page.SupportArchivePath);
        var log = await new StreamReader(archive.GetEntry("recent-launcher.log")!.Open()).ReadToEndAsync();
        Assert.DoesNotContain("SECRET", log);
        // Each of the three token forms (query parameter, bearer header and "token=") must keep
        // its prefix and have only the value replaced.
        Assert.Contains("GET /api/v1/season?access_token=[REDACTED]", log);
        Assert.Contains("Authorization: Bearer [REDACTED]", log);
        Assert.Contains("refresh token=[REDACTED]", log);
        Assert.Contains("ERROR download failed", log);
    }

    [AvaloniaTheory]
    [InlineData(true, true, "home")]
    [InlineData(false, true, "path")]
    [InlineData(false, false, null)]
    public async Task Java_is_taken_from_JAVA_HOME_before_PATH(bool inHome, bool inPath, string? expected)
    {
        // JAVA_HOME and PATH are process-wide, so both are saved and restored in finally, and the
        // temporary tree is deleted there even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("renviren-java-").FullName;
        var saved = (Home: Environment.GetEnvironmentVariable("JAVA_HOME"), Path: Environment.GetEnvironmentVariable("PATH"));
        try
        {
            // JAVA_HOME is set in every case; without bin/java in it the PATH is searched.
            Directory.CreateDirectory(Path.Combine(root, "home", "bin"));
            Directory.CreateDirectory(Path.Combine(root, "path"));
            if (inHome) FakeJava(Path.Combine(root, "home", "bin"), "home");
            if (inPath) FakeJava(Path.Combine(root, "path"), "path");
            Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(root, "home"));
            // PATH holds only the fake folder, so no Java installed on the machine can be found.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "path"));

            var page = new DiagnosticsPageViewModel(new Screen(), Manager, new SystemService());
            await Finished(page);

            var java = Check(page, "Java");
            if (expected is null)
                Assert.Equal(("Ошибка", "Не найдена: Установите Java или задайте переменную JAVA_HOME"), (java.Status, java.Description));
            else
                Assert.Equal(("Найдена", $"openjdk version \"{expected}\" · {Path.Combine(root, expected == "home" ? "home/bin" : "path", "java")}"),
                    (java.Status, java.Description));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", saved.Home);
            Environment.SetEnvironmentVariable("PATH", saved.Path);
            Directory.Delete(root, true);
        }
    }

    private static void FakeJava(string folder, string version)
    {
        var file = Path.Combine(folder, "java");
        // The script writes its version line to stderr, as java -version does. The folder name
        // ("home" or "path") goes in as the version, which shows which copy ran.
        File.WriteAllText(file, $"#!/bin/sh\necho 'openjdk version \"{version}\"' >&2\n");
        // The execute bit is needed for the script to run on Unix. On Windows the mode call is
        // skipped.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static DiagnosticCheckItem Check(DiagnosticsPageViewModel page, string name) => page.Checks.Single(check => check.Name == name);

    /// <summary>
    /// "Без ошибок" means zero. Any other status is read from the number between the first and
    /// second colon of the description, with spaces allowed around it by int.Parse.
    /// </summary>
    private static int ErrorCount(DiagnosticsPageViewModel page) => Check(page, "Последние логи") switch
    {
        { Status: "Без ошибок" } => 0,
        var logs => int.Parse(logs.Description.Split(':')[1])
    };

    /// <summary>The first run starts in the constructor; it is done once IsRunning drops.</summary>
    private static async Task Finished(DiagnosticsPageViewModel page)
    {
        // At most 300 waits of 50 ms, about 15 seconds. If the run still has not finished, the
        // assertion below fails the test.
        for (var i = 0; page.IsRunning && i < 300; i++)
            await Task.Delay(50);
        Assert.False(page.IsRunning);
    }

    /// <summary>The system's memory is a fact of the machine; this reports the amount a case needs.</summary>
    private sealed class FixedMemory(ulong megabytes) : ISystemService
    {
        /// <summary>
        /// Returns the megabyte value a test case passes in, in place of the machine's real memory.
        /// </summary>
        public ulong GetMaxRam() => megabytes;
    }
}
