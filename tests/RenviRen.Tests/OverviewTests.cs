/*
 * Drives the overview page's Play command against the shared backend session. One test downloads
 * the chosen profile's files and watches GameLaunched report the game starting and ending. Another
 * checks where resource and shader packs go. The last clears Java from the environment so that
 * launching fails with an error message and GameLaunched never fires.
 */
using Avalonia.Headless.XUnit;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class OverviewTests
{
    [AvaloniaFact]
    public async Task Play_brings_the_chosen_servers_files_and_hides_the_window_while_the_game_runs()
    {
        var (window, overview) = await OpenOverview();
        // The backend serves exactly these two profiles in this order, so index 1 below is
        // "creative".
        Assert.Equal(["survival", "creative"], overview.ListViewModel.Profiles.Select(p => p.Name));
        Assert.NotEmpty(overview.News);
        var creative = overview.ListViewModel.Profiles[1];
        overview.ListViewModel.SelectedProfile = creative;

        var launched = new List<bool>();
        using var _ = window.GameLaunched.Subscribe(launched.Add);
        await Execute(overview.PlayCommand);

        // GameLaunched gives true when the game starts and false when it ends. Both have arrived
        // by the time Execute returns, and Play also clears IsProcessing.
        Assert.Equal([true, false], launched);
        Assert.False(overview.IsProcessing);
        Assert.True(File.Exists(Path.Combine(Manager.InstallationDirectory, "clients", "creative", "client", "RenviRenGame.java")));
        // Whole files already in the game folder are not fetched again.
        Assert.Equal(0, await Manager.DownloadMissingFiles(overview.User.AccessToken, creative));
    }

    [AvaloniaFact]
    public async Task Resource_packs_and_shaders_go_to_the_profiles_own_folders()
    {
        var (_, overview) = await OpenOverview();
        var survival = overview.ListViewModel.Profiles[0];
        var profileFolder = Path.Combine(Manager.InstallationDirectory, "clients", "survival");

        // The bool picks the folder: false gives resourcepacks and true gives shaderpacks, both
        // under the profile's own client folder.
        Assert.Equal(Path.Combine(profileFolder, "resourcepacks"), await overview.ResolvePackFolder(survival, false));
        Assert.Equal(Path.Combine(profileFolder, "shaderpacks"), await overview.ResolvePackFolder(survival, true));
    }

    [AvaloniaFact]
    public async Task A_game_that_cannot_start_shows_an_error_and_keeps_the_window()
    {
        var (window, overview) = await OpenOverview();
        var launched = new List<bool>();
        using var _ = window.GameLaunched.Subscribe(launched.Add);
        var path = Environment.GetEnvironmentVariable("PATH");
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        try
        {
            // Without Java on the machine the client cannot start the game.
            Environment.SetEnvironmentVariable("PATH", "");
            Environment.SetEnvironmentVariable("JAVA_HOME", "");
            await Execute(overview.PlayCommand);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("JAVA_HOME", javaHome);
        }

        // No emission at all, not even true, because the game never started.
        Assert.Empty(launched);
        Assert.False(overview.IsProcessing);
        Assert.Contains(window.Manager.Messages, message => message.Header == "Ошибка запуска");
    }
}
