/*
 * Tests the screenshot gallery page, which scans local image files in profile folders under the
 * client's installation directory, publishes a chosen one to the backend, and posts comments on
 * community shots. Each test writes images with chosen write times into its own tests-<name>
 * profile folder. It opens the page through the overview's command and waits for IsBusy to clear,
 * then drives the page's reactive commands. Results are read from view-model state, from the
 * backend through Manager.GetScreenshotGallery, or from the visible text of the rendered view.
 * Each finally block deletes its profile folder so later scans do not see these files.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Helpers;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class ScreenshotTests
{
    // A 1x1 PNG: the backend takes an upload by its signature, not its name.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>A profile folder of its own under the client's game folder; removed by the caller.</summary>
    private static string ProfileFolder(string name) => Path.Combine(Manager.InstallationDirectory, "clients", "tests-" + name);

    /// <summary>
    /// Creates the parent folders, writes the default image unless content is given, then sets the
    /// write time the scan sorts by. The time is set last because writing the file would change it.
    /// </summary>
    private static void Write(string path, DateTime writeTime, byte[]? content = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content ?? Png);
        File.SetLastWriteTime(path, writeTime);
    }

    /// <summary>
    /// The page exposes its commands as ICommand. Casting to ReactiveCommand lets the test await
    /// Execute until the command's work completes.
    /// </summary>
    private static async Task Run<T>(ICommand command, T parameter) => await ((ReactiveCommand<T, Unit>)command).Execute(parameter);

    /// <summary>Opens the page the way the overview does and waits for its first load.</summary>
    private static async Task<ScreenshotGalleryPageViewModel> OpenPage(string login, string password)
    {
        var (window, overview) = await OpenOverview(login, password);
        await Execute(overview.OpenScreenshotsCommand);
        var page = Assert.IsType<ScreenshotGalleryPageViewModel>(window.Router.GetCurrentViewModel());
        // Polls up to 500 times at 20 ms, about ten seconds, for the first load to finish.
        for (var i = 0; page.IsBusy && i < 500; i++)
            await Task.Delay(20);
        Assert.False(page.IsBusy);
        return page;
    }

    private static List<string?> VisibleTexts(Control root)
    {
        // Drains pending UI jobs first so bindings reflect the latest view-model changes before
        // the texts are read.
        Dispatcher.UIThread.RunJobs();
        // Only effectively visible TextBlocks count, so text inside hidden sections does not
        // satisfy the Contains checks.
        return root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
    }

    [AvaloniaFact]
    public async Task Local_capture_is_published_into_mine_and_a_sent_comment_shows_after_refresh()
    {
        var profile = ProfileFolder("job");
        try
        {
            // Written one and two minutes ago, so tower_at_night.png is the newer of the two.
            Write(Path.Combine(profile, "screenshots", "tower_at_night.png"), DateTime.Now.AddMinutes(-1));
            Write(Path.Combine(profile, "screenshots", "old_farm.png"), DateTime.Now.AddMinutes(-2));
            var page = await OpenPage("kai", "kai123");
            var tower = Assert.Single(page.LocalScreenshots, s => s.FileName == "tower_at_night.png");
            Assert.Contains(page.LocalScreenshots, s => s.FileName == "old_farm.png");

            // The page as the main window's view host shows it.
            var view = (Control)new AppViewLocator().ResolveView(page)!;
            var window = new Window { Content = view, Width = 1400, Height = 900 };
            window.Show();
            page.IsPublishSection = true;
            await Run(page.SelectLocalCommand, tower);
            // The other file's name shows only on its tile; the selected one's size only in the detail.
            Assert.Contains("old_farm.png", VisibleTexts(view));
            Assert.Contains(tower.SizeDisplay, VisibleTexts(view));

            // A random six-hex-digit suffix keeps the title unique across runs against the same
            // backend, so Single matches only this upload.
            var title = "Башня " + Guid.NewGuid().ToString("N")[..6];
            page.UploadTitle = title;
            page.UploadDescription = "Снято ночью";
            await Execute(page.UploadCommand);
            var mine = Assert.Single(page.MyScreenshots, s => s.Title == title);
            // A new upload shows the moderation status, and the title field is cleared once it
            // succeeds.
            Assert.Equal("На модерации", mine.StatusText);
            Assert.Equal("", page.UploadTitle);
            Assert.Contains(title, VisibleTexts(view));
            Assert.Contains("На модерации", VisibleTexts(view));

            page.IsPublishSection = false;
            // shot-3 is an existing community entry on the backend that the comment tests use.
            await Run(page.SelectCommunityCommand, page.CommunityScreenshots.First(s => s.Id == "shot-3"));
            var body = "Красиво " + Guid.NewGuid().ToString("N")[..6];
            page.CommentBody = body;
            Assert.True(page.CanComment);
            await Execute(page.AddCommentCommand);
            // After the comment the same shot stays selected, and the reloaded list holds the new
            // comment under kai's name.
            Assert.Equal("shot-3", page.SelectedCommunity?.Id);
            Assert.Contains(page.Comments, c => c.Body == body && c.AuthorName == "kai");
            Assert.Equal("", page.CommentBody);
            Assert.Contains(body, VisibleTexts(view));
            // The gallery's pictures come from the backend's image URLs.
            for (var i = 0; i < 250 && !view.GetVisualDescendants().OfType<Image>().Any(x => x.IsEffectivelyVisible && x.Source is not null); i++)
                await Task.Delay(20);
            // The loop above waits up to 250 × 20 ms for a visible image to get its source,
            // because pictures load after the page first shows.
            Assert.Contains(view.GetVisualDescendants().OfType<Image>(), x => x.IsEffectivelyVisible && x.Source is not null);
            window.Close();
        }
        finally
        {
            Directory.Delete(profile, true);
        }
    }

    [AvaloniaFact]
    public async Task Local_scan_keeps_the_newest_80_images_directly_in_screenshots_folders_and_titles_from_the_name()
    {
        var profile = ProfileFolder("scan");
        var shots = Path.Combine(profile, "screenshots");
        var start = DateTime.Now.AddHours(-1);
        try
        {
            // 81 images one second apart, old_00 oldest. Adding the three newer images that
            // qualify gives 84 candidates, and keeping the newest 80 drops old_00 to old_03.
            for (var i = 0; i < 81; i++)
                Write(Path.Combine(shots, $"old_{i:D2}.png"), start.AddSeconds(i));
            Write(Path.Combine(shots, "a.jpg"), start.AddMinutes(10));
            Write(Path.Combine(shots, "b.JPEG"), start.AddMinutes(10));
            Write(Path.Combine(shots, "my_new_base.webp"), start.AddMinutes(20));
            // Newer still, but not an image type, not in a screenshots folder, or one level too deep.
            Write(Path.Combine(shots, "d.gif"), start.AddMinutes(30));
            Write(Path.Combine(shots, "e.txt"), start.AddMinutes(30));
            Write(Path.Combine(profile, "photos", "f.png"), start.AddMinutes(30));
            Write(Path.Combine(shots, "sub", "g.png"), start.AddMinutes(30));

            var page = await OpenPage("kai", "kai123");
            var names = page.LocalScreenshots.Select(s => s.FileName).ToList();

            // Exactly 80 are kept, with old_04 the oldest. a.jpg and b.JPEG both count, so the
            // extension match ignores case.
            Assert.Equal(80, names.Count);
            Assert.Equal("my_new_base.webp", names[0]);
            Assert.Contains("a.jpg", names);
            Assert.Contains("b.JPEG", names);
            Assert.Contains("old_04.png", names);
            Assert.DoesNotContain(names, n => n is "old_00.png" or "old_03.png" or "d.gif" or "e.txt" or "f.png" or "g.png");

            // The newest is selected and names the upload; a typed title is never replaced.
            Assert.Equal("my_new_base.webp", page.SelectedLocal?.FileName);
            // The suggested title is the file name without its extension, with underscores turned
            // into spaces.
            Assert.Equal("my new base", page.UploadTitle);
            page.UploadTitle = "Свой заголовок";
            // Picking another file changes the selection but keeps the title the user typed.
            await Run(page.SelectLocalCommand, page.LocalScreenshots.First(s => s.FileName == "a.jpg"));
            Assert.Equal("a.jpg", page.SelectedLocal?.FileName);
            Assert.Equal("Свой заголовок", page.UploadTitle);
        }
        finally
        {
            Directory.Delete(profile, true);
        }
    }

    [AvaloniaFact]
    public async Task Blank_title_and_blank_comment_are_refused_before_the_server()
    {
        var profile = ProfileFolder("blank");
        try
        {
            Write(Path.Combine(profile, "screenshots", "blank_test.png"), DateTime.Now);
            var page = await OpenPage("kai", "kai123");
            var user = page.User;
            // Counts the user's uploads on the backend so the later check can prove that nothing
            // was sent.
            var mineBefore = (await Manager.GetScreenshotGallery(user.AccessToken)).Data!.Mine.Count;

            // Whitespace only counts as blank. CanUpload is false, yet running the command still
            // posts the missing-title message.
            page.UploadTitle = "   ";
            Assert.False(page.CanUpload);
            await Execute(page.UploadCommand);
            Assert.Equal("Укажите название скриншота.", page.StatusMessage);
            Assert.Equal(mineBefore, (await Manager.GetScreenshotGallery(user.AccessToken)).Data!.Mine.Count);

            await Run(page.SelectCommunityCommand, page.CommunityScreenshots.First(s => s.Id == "shot-3"));
            var commentsBefore = page.Comments.Count;
            // Spaces and a newline count as blank for comments too.
            page.CommentBody = "  \n ";
            Assert.False(page.CanComment);
            await Execute(page.AddCommentCommand);
            Assert.Equal("Введите текст комментария.", page.StatusMessage);
            // Reads the shot back from the backend, so the count checks the server and not only
            // the page.
            var shot = (await Manager.GetScreenshotGallery(user.AccessToken)).Data!.Community.First(s => s.Id == "shot-3");
            Assert.Equal(commentsBefore, shot.Comments.Count);
        }
        finally
        {
            Directory.Delete(profile, true);
        }
    }

    [AvaloniaFact]
    public async Task Refused_upload_and_refused_comment_keep_the_typed_text()
    {
        var profile = ProfileFolder("refused");
        try
        {
            // Named .png but not an image: the backend refuses it by its content.
            Write(Path.Combine(profile, "screenshots", "fake.png"), DateTime.Now, "not an image"u8.ToArray());
            var page = await OpenPage("kai", "kai123");
            Assert.Equal("fake.png", page.SelectedLocal?.FileName);

            page.UploadTitle = "Мой заголовок";
            page.UploadDescription = "Моё описание";
            await Execute(page.UploadCommand);
            // The server's refusal appears as a status message, and both typed fields keep their
            // text.
            Assert.StartsWith("Сервер отклонил загрузку", page.StatusMessage);
            Assert.Equal("Мой заголовок", page.UploadTitle);
            Assert.Equal("Моё описание", page.UploadDescription);
            // IsBusy must drop back to false after a failed upload.
            Assert.False(page.IsBusy);

            // An id the backend does not know makes the comment fail on the server, not in the
            // page's own checks.
            await Run(page.SelectCommunityCommand, new LauncherScreenshotInfo { Id = "no-such-shot" });
            page.CommentBody = "Мой комментарий";
            await Execute(page.AddCommentCommand);
            Assert.StartsWith("Комментарий не отправлен", page.StatusMessage);
            Assert.Equal("Мой комментарий", page.CommentBody);
        }
        finally
        {
            Directory.Delete(profile, true);
        }
    }
}
