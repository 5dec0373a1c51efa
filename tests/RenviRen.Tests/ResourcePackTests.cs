/*
 * Drives pack installs two ways: through ResourcePacksWindow, opened for the overview's selected
 * profile, and through ModrinthResourcePacks.Install called directly. SelectedProfile opens the
 * overview through the shared Session helper and deletes the folder resolved for that profile, so
 * every test starts with no target folder. Tests then read the window's Russian status line and
 * the folder's contents to see what an install did or refused.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Dto.Profile;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

/// <summary>
/// Packs and shaders from the Modrinth stand-in (stubs/Modrinth, started by its start.sh), installed
/// as ResourcePacksWindow installs them: into the folder the overview resolves for the selected
/// profile.
/// </summary>
public class ResourcePackTests
{
    /// <summary>steve's selected profile (1.20.1) and the emptied folder the window gets for it.</summary>
    private static async Task<(OverviewPageViewModel Overview, ProfileReadDto Profile, string Folder)> SelectedProfile(bool shaders)
    {
        // The stand-in's certificate is trusted only through this bundle; without it every call
        // fails with PartialChain, which would read as a launcher fault.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSL_CERT_FILE")),
            "SSL_CERT_FILE is not set: run `eval \"$(stubs/Modrinth/start.sh)\"` before `dotnet test`.");
        var (_, overview) = await OpenOverview();
        var profile = overview.ListViewModel.SelectedProfile!;
        // The folder depends on the shaders flag. Because it is deleted here, successful installs
        // must create it themselves.
        var folder = await overview.ResolvePackFolder(profile, shaders);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return (overview, profile, folder);
    }

    /// <summary>
    /// Only the id is filled in and the other pack fields are empty, so the install depends on the
    /// id and the profile's game version.
    /// </summary>
    private static Task<string> Install(string id, ProfileReadDto profile, bool shaders, string folder)
        => ModrinthResourcePacks.Install(new ModrinthPack(id, id, "", "", ""), profile.GameVersion!, shaders, folder, CancellationToken.None);

    /// <summary>
    /// A missing folder counts as empty, since a refused install may never create it.
    /// </summary>
    private static IEnumerable<string> Entries(string folder)
        => Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder) : [];

    /// <summary>
    /// Raising the routed event runs the button's Click handlers without any pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static Button InstallButton(ResourcePacksWindow window, string title)
    {
        // Runs layout first so the results list has built the item buttons searched below.
        window.UpdateLayout();
        return window.Results.GetVisualDescendants().OfType<Button>().Single(b => (b.DataContext as ModrinthPack)?.Title == title);
    }

    /// <summary>Lets the window's async handlers run until the status line reads <paramref name="expected"/>.</summary>
    private static async Task StatusBecomes(ResourcePacksWindow window, string expected)
    {
        // Up to 200 rounds of 50 ms, about ten seconds. RunJobs drains the UI dispatcher so work
        // posted by the handlers runs on the headless UI thread.
        for (var i = 0; i < 200 && window.Status.Text != expected; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(expected, window.Status.Text);
    }

    [AvaloniaFact]
    public async Task Window_from_the_overview_pages_searches_switches_to_shaders_and_installs_into_the_profile_folder()
    {
        var (overview, profile, folder) = await SelectedProfile(false);
        // Resource packs go to game/clients/<profile name>/resourcepacks under the launcher data
        // directory.
        Assert.Equal(Path.Combine(LauncherDiagnostics.DataDirectory, "game", "clients", profile.Name, "resourcepacks"), folder);
        var window = new ResourcePacksWindow(profile, kind => overview.ResolvePackFolder(profile, kind));
        window.Show();

        // Twenty results split into pages of 16: first 1–16 with Previous off, then 17–20 with
        // Next off.
        await StatusBecomes(window, "Показано 1–16 из 20");
        Assert.False(window.Previous.IsEnabled);
        Click(window.Next);
        await StatusBecomes(window, "Показано 17–20 из 20");
        Assert.False(window.Next.IsEnabled);

        // The catalogue's wrong checksum reaches the user as the installer's own message.
        Click(InstallButton(window, "Checksum Mismatch Pack"));
        await StatusBecomes(window, "Не совпала контрольная сумма ресурспака.");
        Assert.Empty(Entries(folder));

        window.Query.Text = "glass";
        Click(window.SearchButton);
        await StatusBecomes(window, "Показано 1–1 из 1");
        Click(InstallButton(window, "Clear Glass"));
        await StatusBecomes(window, "Установлено в resourcepacks: Clear-Glass-2.0.zip");
        Assert.Equal([Path.Combine(folder, "Clear-Glass-2.0.zip")], Entries(folder));

        window.Query.Text = "";
        // Index 1 of Categories switches to shaders, so this pack lands in the folder resolved
        // with the shaders flag.
        window.Categories.SelectedIndex = 1;
        await StatusBecomes(window, "Показано 1–4 из 4");
        Click(InstallButton(window, "Sunrise Shaders"));
        await StatusBecomes(window, "Установлено в shaderpacks: Sunrise-Shaders-1.5.zip");
        Assert.True(File.Exists(Path.Combine(await overview.ResolvePackFolder(profile, true), "Sunrise-Shaders-1.5.zip")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_file_of_that_name_counts_as_installed_only_when_identical_and_is_never_overwritten()
    {
        var (_, profile, folder) = await SelectedProfile(false);
        // The stable release's primary zip, not the newer beta or the extras listed first.
        var name = await Install("rpCrisp0", profile, false, folder);
        Assert.Equal("Crisp-Blocks-1.0.0.zip", name);
        var path = Path.Combine(folder, name);
        var original = await File.ReadAllBytesAsync(path);
        // A second install of an identical file succeeds and returns the same name.
        Assert.Equal(name, await Install("rpCrisp0", profile, false, folder));

        var sameLength = (byte[])original.Clone();
        // Flips the lowest bit of the last byte to get a same-length copy. The second candidate
        // drops the last byte, so a differing length and differing content are both tried.
        sameLength[^1] ^= 1;
        foreach (var other in new[] { sameLength, original[..^1] })
        {
            await File.WriteAllBytesAsync(path, other);
            // Either differing file makes the install throw IOException, and the file stays as
            // written with no other entries added.
            await Assert.ThrowsAsync<IOException>(() => Install("rpCrisp0", profile, false, folder));
            Assert.Equal(other, await File.ReadAllBytesAsync(path));
            Assert.Equal([path], Entries(folder));
        }
    }

    [AvaloniaTheory]
    [InlineData("rpBadSha", false, typeof(InvalidDataException), "Не совпала контрольная сумма ресурспака.")]
    [InlineData("rpNoMeta", false, typeof(InvalidDataException), "В корне архива нет pack.mcmeta.")]
    [InlineData("shNoDir0", true, typeof(InvalidDataException), "В архиве нет папки shaders с файлами.")]
    [InlineData("rpJarOnl", false, typeof(InvalidOperationException), "Для выбранной версии Minecraft нет подходящего ZIP-архива.")]
    public async Task A_refused_install_says_why_and_leaves_nothing_behind(string id, bool shaders, Type refusal, string message)
    {
        var (_, profile, folder) = await SelectedProfile(shaders);
        // Each id names a catalogue entry that fails one check: checksum, no pack.mcmeta at the
        // root, no shaders folder, or no ZIP for the game version.
        var exception = await Assert.ThrowsAsync(refusal, () => Install(id, profile, shaders, folder));
        Assert.Equal(message, exception.Message);
        // No target and no .modrinth-*.part download either.
        Assert.Empty(Entries(folder));
    }
}
